// Plain stand-in for NCD's .NET component (NCD.NCDComponent) and the ProXR 16-relay board behind it:
// the boards are kept in memory by IP address, bank 1 holding relays 0 to 7 and bank 2 relays 8 to 15, a bit each.
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace NCD
{
    public class NCDComponent
    {
        private static Dictionary<string, Board> _boards = new Dictionary<string, Board>();

        private Board _board;

        public NCDComponent()
        {
            this.ProXR = new ProXR(this);
        }

        public int Port { get; set; }

        public string IPAddress { get; set; }

        public bool IsTwoWay { get; set; }

        public bool UsingComPort { get; set; }

        public bool IsOpen
        {
            get { return this._board != null; }
        }

        public ProXR ProXR { get; private set; }

        internal Board Board
        {
            get
            {
                if (this._board == null)
                {
                    throw new InvalidOperationException("The port is not open");
                }
                return this._board;
            }
        }

        public void OpenPort()
        {
            System.Net.IPAddress address;
            if (!System.Net.IPAddress.TryParse(this.IPAddress, out address) || address.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException(string.Format("'{0}' is not an IPv4 address", this.IPAddress));
            }

            lock (_boards)
            {
                if (!_boards.TryGetValue(address.ToString(), out this._board))
                {
                    this._board = _boards[address.ToString()] = new Board();
                }
            }
        }

        public void ClosePort()
        {
            this._board = null;
        }

        /// <summary>
        /// Switches the board at the address off and on: its relays take their power-up states
        /// </summary>
        public static void PowerCycle(string ipAddress)
        {
            var component = new NCDComponent { IPAddress = ipAddress };
            component.OpenPort();
            lock (component._board)
            {
                component._board.Status = (byte[])component._board.PowerUpStatus.Clone();
            }
        }
    }

    internal class Board
    {
        public byte[] Status = new byte[2];
        public byte[] PowerUpStatus = new byte[2];
    }

    public class ProXR
    {
        public ProXR(NCDComponent component)
        {
            this.RelayBanks = new RelayBanks(component);
        }

        public RelayBanks RelayBanks { get; private set; }
    }

    public class RelayBanks
    {
        private NCDComponent _component;
        private int _bank;

        public RelayBanks(NCDComponent component)
        {
            this._component = component;
        }

        /// <summary>
        /// Selects bank 1 or 2; 0 selects all banks
        /// </summary>
        public void SelectBank(int bank)
        {
            // a command to a port that isn't open fails
            var board = this._component.Board;
            this._bank = bank;
        }

        /// <summary>
        /// One status byte a bank
        /// </summary>
        public byte[] GetAllStatus()
        {
            var board = this._component.Board;
            lock (board)
            {
                return (byte[])board.Status.Clone();
            }
        }

        /// <summary>
        /// Sets the selected bank's relays, one bit a relay
        /// </summary>
        public void SetRelayStatus(byte status)
        {
            var board = this._component.Board;
            lock (board)
            {
                for (int bank = 1; bank <= board.Status.Length; bank++)
                {
                    if (this._bank == 0 || this._bank == bank)
                    {
                        board.Status[bank - 1] = status;
                    }
                }
            }
        }

        public void TurnOnRelayInBank(byte relay, byte bank)
        {
            var board = this._component.Board;
            lock (board)
            {
                board.Status[bank - 1] |= (byte)(1 << relay);
            }
        }

        public void TurnOffRelayInBank(byte relay, byte bank)
        {
            var board = this._component.Board;
            lock (board)
            {
                board.Status[bank - 1] &= (byte)~(1 << relay);
            }
        }

        /// <summary>
        /// Keeps the relays' current states as their power-up states
        /// </summary>
        public void StorePowerUpSatus()
        {
            var board = this._component.Board;
            lock (board)
            {
                board.PowerUpStatus = (byte[])board.Status.Clone();
            }
        }
    }
}
