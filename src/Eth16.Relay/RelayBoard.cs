using System;
using System.Linq;
using NCD;
using System.Threading;
using log4net;

namespace Eth16.Relay
{
    /// <summary>
    /// Controls dealing with a physical board's communications
    /// </summary>
    public class RelayBoard
    {
        /// <summary>
        /// This is created on the first Connect and reused by later connections. It is null until
        /// then.
        /// </summary>
        NCDComponent _relays;

        //used for timered output state changes
        Thread[] _durationThreads;
        /// <summary>
        /// Indexed by output 0 to 15. Signalling an event cancels the pending timer that holds it.
        /// </summary>
        ManualResetEvent[] _abortThreads;
        /// <summary>
        /// The state each output returns to when its timer runs out. It is null when no timer is
        /// pending.
        /// </summary>
        OutputsContract[] _outputsContracts;

        //the entire mask of output states for all outputs
        uint _relayStates = 0;

        ILog _logger = null;

        string _ipAddress;

        /// <summary>
        /// Create a new relay board controller
        /// </summary>
        /// <param name="ipAddress">
        ///     The IP Address of the Relay used for communication.  If using an 
        ///     ethernet/wifi model of relay the IP of the unit, or literal "localhost" if the
        ///     device is serially connected
        /// </param>
        public RelayBoard(string ipAddress)
        {
            _ipAddress = ipAddress;

            _durationThreads = new Thread[16];
            _abortThreads = new ManualResetEvent[16];
            _outputsContracts = new OutputsContract[16];
        }

        #region Log

        private ILog Log
        {
            get
            {
                if (_logger == null)
                {
                    _logger = log4net.LogManager.GetLogger("Eth16 RelayBoard");
                }
                return _logger;
            }
        }

        #endregion

        #region Device Controls

        /// <summary>
        /// The lock is static, so calls on every RelayBoard are serialized. Monitor locks are
        /// reentrant, so the helpers below can take it again while SetOutputs holds it.
        /// </summary>
        private static object _lock = new Object();

        /// <summary>
        /// Set one or more outputs' states
        /// </summary>
        /// <param name="contract">
        ///     An Output Contract
        /// </param>
        public string SetOutputs(OutputsContract contract)
        {
            lock (_lock)
            {
                try
                {
                    //only outputs that exist on the board may be addressed
                    if (contract.OutputIds != null && contract.OutputIds.Any(o => o < 0 || o >= _outputsContracts.Length))
                    {
                        string err = string.Format("Invalid output id for Eth16 Relay Component at {0}", this._ipAddress);
                        Log.Error(err);
                        return string.Format(@"{{ ""success"":false, ""data"":null, ""errorList"":""{0}"" }}", err);
                    }

                    //enable the board connection if not already
                    if (!Connect(_ipAddress))
                    {
                        string err = string.Format("Could not open Eth16 Relay Component at {0}:{1}", this._ipAddress, this._relays.Port);
                        Log.Error(err);
                        return string.Format(@"{{ ""success"":false, ""data"":null, ""errorList"":""{0}"" }}", err);
                    }

                    // Pending timers are cancelled before the device is read, so an older timer
                    // does not later overwrite this change.
                    KillElapsedTimers(contract);

                    //In this method, we use the bank of device IDs, where
                    //bank 0 contains the device IDs 1-8 in outputs 1-8 and
                    //bank 1 contains the device IDs 9-16 in outputs 1-8 respectively
                    _relays.ProXR.RelayBanks.SelectBank(0);
                    // states[0] holds outputs 0 to 7 and states[1] holds outputs 8 to 15. For
                    // example, {0x05, 0x80} gives mask 0x8005, with outputs 0, 2 and 15 on.
                    // Starting from this read keeps outputs not named in the contract unchanged.
                    var states = _relays.ProXR.RelayBanks.GetAllStatus();

                    //update the relaystates value to match the device
                    //since we're going to ignore it if we don't change this state
                    //this state is the important one and will be changed
                    //a little later kind of after relevant actions happen
                    _relayStates = (uint)(states[0] | (states[1] << 8));
                    // This changes only the mask. The device is written once, below.
                    foreach (int output in contract.OutputIds)
                    {
                        UpdateRelayState(contract.Energized, output);
                    }

                    //set the outputs to the central controlling mask
                    //to ensure consistency
                    ImplementOutputStates();


                    //loop the outputs to see which one must be energized for a period of time
                    //then de-energized
                    foreach (int output in contract.OutputIds)
                    {
                        // Banks here are 1-based: output 10 is bank 2, spot 2.
                        int bank = (output / 8) + 1;
                        int spot = output % 8;

                        OutputsContract oc = null;
                        //check if it doesn't exist - should only go into destructive operations (setting outputs) that have actual
                        //timer values
                        if (_outputsContracts[output] != null)
                        {
                            //but if something already exists, modify what's there (if the other wasn't just a durationless
                            //set therefore unnecessary) -> this will preserve a change of the non-timer state of an output
                            oc = _outputsContracts[output];
                            // Keeping the existing Energized means a repeated timed set restores
                            // the state from before the first one. An off output that is set on
                            // twice returns to off.
                            oc.Duration = contract.Duration;
                            Log.DebugFormat("Reusing current state of Output {0}, which was {1}", output, oc.Energized);
                        }
                        else
                        {
                        //but if there was nothing there already or no applicable timer info
                        //query the device for the current state and save that into the object (if finite)
                            byte controlByte = (bank == 1) ? states[0] : states[1];
                            // This comes from the read made before this call's change, so it is
                            // the state the timer will restore. With states[1] = 0x04, output 10
                            // was energized.
                            int currentState = ((controlByte & (1 << spot)) > 0) ? 1 : 0;

                            Log.DebugFormat("Checking for current state of Output {0}, which is {1}", output, currentState);

                            //recorded usages will be created from it's current state with
                            //the new duration
                            oc = new OutputsContract(contract);
                            // The copy is narrowed to this one output, because the timer thread
                            // acts only on OutputIds[0].
                            oc.OutputIds.Clear();
                            oc.OutputIds.Add(output);
                            oc.Energized = (currentState == 1) ? true : false;
                            _outputsContracts[output] = oc;
                        }


                        //check if there is a time it should stop this
                        if (contract.Duration > 0)
                        {
                            // Each timer gets a new event. The thread keeps its own reference, so
                            // signalling the old event still stops the old thread after this slot
                            // is replaced. Duration is in seconds.
                            _abortThreads[output] = new ManualResetEvent(false);

                            _durationThreads[output] =
                                new Thread(EnergizeElapsed);
                            
                            // The thread is a background thread, so pending timers do not keep the
                            // process alive. A timer still pending at exit never restores its
                            // output.
                            _durationThreads[output].IsBackground = true;
                            _durationThreads[output].Start(
                                new DurationElapsedContract(oc
                                                            , _abortThreads[output]));
                        }
                        else
                        {
                            //cleanup, since this is something that was already in progress
                            _outputsContracts[output] = null;
                        }
                    }

                    //if necessary, set the outputs as default at power-up
                    if (contract.PowerupDefault)
                    {
                        _relays.ProXR.RelayBanks.StorePowerUpSatus();
                    }

                    //disconnect - no more communication desired during this method call
                    Disconnect();
                }
                catch (System.Exception ex)
                {
                    Log.ErrorFormat("SetOutputs error: {0}", ex);
                    throw ex;
                }
            }
            return @"{ ""success"":true, ""data"":null, ""errorList"":"""" }";
        }

        /// <summary>
        /// Update the global (per-device) mask of output states.
        /// </summary>
        /// <param name="energized">
        ///     true to energize, false for low output
        /// </param>
        /// <param name="output">
        ///     The output to which to apply the energize state
        /// </param>
        /// <returns>
        ///     The updated byte representing the global state of the current device instance
        /// </returns>
        private uint UpdateRelayState(bool energized, int output)
        {
            // output must be 0 to 15. For example, energizing output 9 sets bit 0x0200.
            lock (_lock)
            {
                //refresh the mask that all changes are applied to
                if (energized)
                {
                    _relayStates |= (uint)(1 << output);
                }
                else
                {
                    _relayStates &= (uint)(~(1 << output));
                }
                return _relayStates;
            }
        }

        /// <summary>
        /// Push the information in _relayStates to the device itself
        /// </summary>
        private void ImplementOutputStates()
        {
            // Both banks are written every time so the whole board matches the mask: 0x8005 writes
            // 0x05 to bank 1 and 0x80 to bank 2. This needs an open connection.
            lock (_lock)
            {
                //split out the masks into their respective banks
                UInt32 bank0 = (_relayStates & 0x00ff);
                UInt32 bank1 = (_relayStates & 0xff00) >> 8;

                //on the device itself, set the desired STATES
                _relays.ProXR.RelayBanks.SelectBank(1);
                _relays.ProXR.RelayBanks.SetRelayStatus((byte)bank0);
                _relays.ProXR.RelayBanks.SelectBank(2);
                _relays.ProXR.RelayBanks.SetRelayStatus((byte)bank1);

                Log.DebugFormat("ImplementOutputStates set outputs to 0x{0:X4}", _relayStates);
            }
        }

        /// <summary>
        /// Exceptions are swallowed so that a missing event or thread does not stop the set.
        /// </summary>
        private void KillElapsedTimers(OutputsContract contract)
        {
            foreach (var o in contract.OutputIds)
            {
                try
                {
                    if (_abortThreads[o] != null)
                    {
                        _abortThreads[o].Set();
                    }
                    else
                    {
                        _durationThreads[o].Abort();
                    }
                }
                catch
                {
                } //do nothing, we don't care, we just don't want to re-use a timer
            }
        }

        /// <summary>
        /// This is the timer thread body. It waits Duration seconds on Stop and, if Stop is not
        /// signalled, restores the saved state and clears the record.
        /// </summary>
        private void EnergizeElapsed(object o)
        {
            DurationElapsedContract data = o as DurationElapsedContract;
            if (data == null)
            {
                Log.ErrorFormat("EnergizeElapsed null data");
                return;
            }

            try
            {
                //Sleep until the 'duration' has passed or until we are told to stop
                if (data.Stop.WaitOne(data.Contract.Duration * 1000) == false)
                {
                    data.Contract.Duration = 0;
                    lock (_lock)
                    {
                        // A SetOutputs that started just as the wait timed out holds the lock and
                        // signals Stop first. This re-check then skips the restore.
                        if (data.Stop.WaitOne(1) == false)
                        //if the manual reset event has not been given a value (of true) by someone
                        //else, continue with reset, even if we didn't "sleep" for the full duration
                        //when waiting on it
                        {
                            _PutOutputs(data.Contract);
                            _outputsContracts[data.Contract.OutputIds[0]] = null;
                        }
                        else
                        {
                            Log.WarnFormat("EnergizeElapsed {0} aborted", data.Contract.OutputIds[0]);
                        }
                    }
                }
                else
                {
                    Log.WarnFormat("EnergizeElapsed {0} aborted", data.Contract.OutputIds[0]);
                }
            }
            catch (System.Exception ex)
            {
                Log.ErrorFormat("EnergizeElapsed error: {0}", ex);
            }
            finally
            {
                data.Stop.Reset();
            }
        }

        /// <summary>
        /// Runs from a timer thread with its own connection, which is closed in finally. An empty
        /// OutputIds means all 16 outputs, and the list is filled in on the contract itself. Each
        /// relay is switched singly, so other outputs are not written.
        /// </summary>
        private void _PutOutputs(OutputsContract data)
        {
            lock (_lock)
            {
                try
                {
                    if (!Connect(this._ipAddress))
                    {
                        string err = string.Format("Could not open Eth16 Relay Component at {0}:{1}", this._ipAddress, this._relays.Port);
                        Log.Error(err);
                    }

                    if (data.OutputIds.Count == 0)
                    {
                        for (int i = 0; i < 16; i++)
                        {
                            data.OutputIds.Add(i);
                        }
                    }

                    //touch both banks->the state not altered within this end-cycle-operation
                    //will be written back unaltered
                    int bank = 0;
                    int spot = 0;

                    foreach (int i in data.OutputIds)
                    {
                        UpdateRelayState(data.Energized, i);

                        bank = (i / 8) + 1;
                        spot = i % 8;

                        Log.DebugFormat("EnergizeElapsed: Changing output {0} to {1}", i, data.Energized);
                        if (data.Energized)
                        {
                            _relays.ProXR.RelayBanks.TurnOnRelayInBank((byte)spot, (byte)bank);
                        }
                        else
                        {
                            _relays.ProXR.RelayBanks.TurnOffRelayInBank((byte)spot, (byte)bank);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(String.Format("_PutOutputs error on northwind Eth16-Out {0}: {1}"
                                , _ipAddress, ex));
                }
                finally
                {
                    _relays.ClosePort();
                }
            }
        }

        /// <summary>
        /// Uses fixed TCP port 2101. Connection errors are logged and reported as false instead of
        /// thrown.
        /// </summary>
        private bool Connect(string ipAddress)
        {
            //If no relay connection is open, create one
            if (_relays == null)
            {
                _relays = new NCD.NCDComponent();
            }

            //if the connection isn't already open, open it
            if (!_relays.IsOpen)
            {
                try //to connect and return the result of the attempt
                {
                    _relays.Port = 2101;
                    _relays.IPAddress = ipAddress;
                    _relays.IsTwoWay = true;
                    _relays.UsingComPort = false;

                    _relays.OpenPort();
                    return _relays.IsOpen;
                }
                catch (Exception ex)
                {//catch connection errors, log them, and return a fail
                    Log.ErrorFormat("Error connecting to {0}: {1}", ipAddress, ex.Message);
                    return false;
                }
            }
            return _relays.IsOpen;
        }

        private void Disconnect()
        {
            _relays.ClosePort();
        }

        #endregion
    }
}
