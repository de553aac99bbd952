/*
 * Holds an OutputsContract together with a ManualResetEvent so both travel as one object; the two
 * properties only read and write their backing fields, with no checks.
 */
using System.Threading;

namespace Eth16.Relay
{
    internal class DurationElapsedContract
    {
        private OutputsContract _contract;
        private ManualResetEvent _stop;

        public DurationElapsedContract(OutputsContract data, ManualResetEvent stop)
        {
            Contract = data;
            Stop = stop;
        }

        public OutputsContract Contract
        {
            get { return _contract; }
            set { _contract = value; }
        }

        public ManualResetEvent Stop
        {
            get { return _stop; }
            set { _stop = value; }
        }
    }
}
