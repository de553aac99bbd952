/*
 * Carries a request about a device's relay outputs: which output ids, whether to energize them, a
 * duration and a power-up default. The copy constructor duplicates a contract.
 */
using System;
using System.Collections.Generic;

namespace Eth16.Relay
{    
    public class OutputsContract
    {
        #region Constructors

        public OutputsContract()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="contract">Object to clone</param>
        public OutputsContract(OutputsContract contract)
        {
            this.DeviceId = contract.DeviceId;
            this.Energized = contract.Energized;
            this.Duration = contract.Duration;

            // The copy gets its own list, so later changes to one contract's OutputIds don't
            // affect the other. The source list must not be null, and the parameterless
            // constructor leaves it null.
            this.OutputIds = new List<int>(contract.OutputIds.Count);

            foreach (int item in contract.OutputIds)
            {
                this.OutputIds.Add(item);
            }

            this.PowerupDefault = contract.PowerupDefault;
        }

        #endregion



        public string DeviceId { get; set; }

        public List<int> OutputIds { get; set; }

        public bool Energized { get; set; }

        public int Duration { get; set; }

        public bool PowerupDefault { get; set; }
    }
}
