/*
 * Describes one relay output by its zero-based number and whether it is normally closed;
 * RelayInstance builds these from contract values, where "0" means not normally closed.
 */
namespace Eth16.Relay
{
    public class Output
    {
        private int _number;
        private bool _nc;

        public Output()
        {
        }
        public Output(int number, bool nc) : this()
        {
            Number    = number;
            NormallyClosed = nc;
        }

        public int Number
        {
            get { return _number; }
            set { _number = value; }
        }

        public bool NormallyClosed
        {
            get { return _nc; }
            set { _nc = value; }
        }
    }
}
