/*
 * Holds output data in two shapes: a single item with string fields, and a container whose
 * parallel lists store many items.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Eth16.Relay
{
    public class OutputItem
    {
        public OutputItem() { }

        public OutputItem(string id, string name, string value)
        {
            Ids = id;
            PortNames = name;
            Values = value;
        }

        public string Ids { get; set; }

        public string PortNames { get; set; }

        public string Values { get; set; }

        /// <summary>
        /// Maps the string Values: true stores "Open" and false stores "Closed". Any other string
        /// reads as false.
        /// </summary>
        public bool IsOpen
        {
            get { return Values == "Open"; }
            set { Values = value ? "Open" : "Closed"; }
        }
    }

    public class OutputItemContainer
    {
        public OutputItemContainer()
        {
            Ids = new List<string>();
            PortNames = new List<string>();
            Values = new List<string>();
        }

        /// <summary>
        /// The three lists grow together, so index i in each describes the same output. The type
        /// argument is not kept.
        /// </summary>
        public void Add(string id, string port, string type, string value)
        {           
            Ids.Add(id);                   
            PortNames.Add(port);            
            Values.Add(value);                    
        }

        public List<string> Ids { get; set; }

        public List<string> PortNames { get; set; }

        public List<string> Values { get; set; }

        private void SetSuggestedName()
        {
        }
    }    
}
