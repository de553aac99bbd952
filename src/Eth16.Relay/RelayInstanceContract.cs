/*
 * Carries a relay board's settings between the configuration page and RelayInstance. The
 * parameterless constructor opens in edit mode with empty data. The device constructor opens in
 * view mode and fills DataIn from the device. RelayInstance reads the edited values from DataOut
 * by index, and CopyToDataIn appends them to DataIn.
 */
using System.Collections.Generic;
using Infinias.EAC.RuleAction.Discovery;

namespace Eth16.Relay
{
    public class RelayInstanceContract : CustomConfigurationBase<RelayInstanceContract, RelayInstance>
    {

        private string _ipAddress;
        private int _port;
        private string _macAddress;
        private List<OutputItem> _dataIn;
        private OutputItemContainer _dataOut;

        public RelayInstanceContract()
            : base(RenderMode.Edit)
        {
            _dataIn = new List<OutputItem>();
            _dataOut = new OutputItemContainer();

            DefaultHtmlPage = "Eth16RelayConfig.st";
        }

        /// <summary>
        /// For each of output numbers 0 to 15, the output is matched by Number and its name pair by
        /// ActualValue equal to the number as text. Numbers with no matching output are skipped.
        /// </summary>
        public RelayInstanceContract(RelayInstance device)
            : base(RenderMode.View)
        {
            this._dataIn = new List<OutputItem>();
            this._dataOut = new OutputItemContainer();

            DefaultHtmlPage = "Eth16RelayConfig.st";

            Id = device.Id;
            this.IPAddress = device.IPAddress;
            this.Port = device.Port;
            this.MacAddress = device.MacAddress;

            for (int i = 0; i < 16; i++)
            {
                Output o = device.OutputList.Find(t => t.Number == i);
                NameValuePair n = device.DeviceConfiguration.Outputs.Names.Find(t => t.ActualValue == i.ToString());

                if (o != null)
                {
                    // Normally closed outputs show as "Closed" and all others as "Open", alongside
                    // the friendly name from the device configuration.
                    _dataIn.Add(new OutputItem(o.Number.ToString(), n.FriendlyValue, o.NormallyClosed ? "Closed" : "Open"));
                }
            }
        }

        /// <summary>
        /// Accepts every contract as it is; no field is checked.
        /// </summary>
        public override bool Validate()
        {
            return true;
        }

        public string IPAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public string MacAddress
        {
            get { return _macAddress; }
            set { _macAddress = value; }
        }

        public List<OutputItem> DataIn
        {
            get { return _dataIn; }
            set { _dataIn = value; }
        }

        public OutputItemContainer DataOut
        {
            get { return _dataOut; }
            set { _dataOut = value; }
        }

        /// <summary>
        /// Appends to DataIn without clearing it, so calling it twice duplicates the entries. The
        /// loop is sized by Ids, so PortNames and Values need at least as many entries.
        /// </summary>
        public void CopyToDataIn()
        {
            for (int i = 0; i < DataOut.Ids.Count; i++)
            {
                DataIn.Add(new OutputItem(DataOut.Ids[i], DataOut.PortNames[i], DataOut.Values[i]));

            }
        }

    }
}
