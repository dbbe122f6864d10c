/*
 * Sends commands to a local service over a named pipe, using one short-lived connection per call.
 * Read and Write each take a shared lock and reconnect through Connect. Each then writes the
 * command as a four-byte integer, exchanges the payload through AlarmDiskPipe, sends a four-byte
 * success value and closes the pipe. NonDataCmd wraps Read for commands whose reply is not needed.
 * Failures come back as null or false rather than as exceptions.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.IO.Pipes;
using AlarmDiskShared;
using System.Collections.Generic;

namespace AlarmDisk
{
    public static class AlarmDiskPipeClient
    {
        /// <summary>
        /// Shared by both calls. Each Connect replaces it and each Read or Write closes it at the
        /// end, so it is only used inside pipeLock.
        /// </summary>
        private static NamedPipeClientStream commPipe;
        /// <summary>
        /// Serialises Read and Write so that two callers never replace or use commPipe at the same
        /// time.
        /// </summary>
        private static object pipeLock = new object();

        /// <summary>
        /// Disposes any earlier stream, opens a new client to the local machine and waits up to 800
        /// ms for the server. Returns true only when the pipe reports connected; a timeout or any
        /// other exception gives false.
        /// </summary>
        private static bool Connect()
        {
            try
            {
                if (commPipe != null)
                    commPipe.Dispose();
                bool connected = false;
                try
                {
                    commPipe = new NamedPipeClientStream(".", ADDefines.DATA_PIPE_STREAM, PipeDirection.InOut, PipeOptions.Asynchronous);
                    commPipe.Connect(800);
                    if (commPipe.IsConnected)
                    {
                        // Byte mode means replies are read as a plain stream rather than as
                        // separate messages.
                        commPipe.ReadMode = PipeTransmissionMode.Byte;
                        connected = true;
                    }
                }
                catch {}
                return connected;
            }
            catch {}
            return false;
        }

        /// <summary>
        /// True when Read gave any non-null result. Commands with an empty case in Read still
        /// return a fresh Object, so for them true only means the exchange completed. A command
        /// whose reply reads as null counts as a failure.
        /// </summary>
        public static bool NonDataCmd(WndSrvcCmd command)
        {
            bool retval = false;
            if (Read(command) != null)
                retval = true;
            return retval;
        }

        public static Object Read(WndSrvcCmd command)
        {
            // Starts as a plain non-null Object so that commands without a reply still signal
            // success. It is set to null on a connection failure or any exception.
            Object retval = new Object();
            lock (pipeLock)
            {
                if (Connect())
                {
                    try
                    {
                        // The command code goes first as four bytes in the machine's byte order;
                        // what is read next depends on it.
                        commPipe.Write(BitConverter.GetBytes((Int32)command), 0, 4);
                        switch (command)
                        {
                            // INIT expects four objects in a fixed order: devices, alerts, watch
                            // paths and start/stop times. A wrong type at any step throws, and the
                            // catch turns that into a null result without sending the success
                            // value.
                            case WndSrvcCmd.INIT:
                                {
                                    Object devices = AlarmDiskPipe.Read(commPipe);
                                    if (!(devices is List<SMARTLogEntry>))
                                        throw new System.IO.InvalidDataException("Init: Devices");

                                    Object alertList = AlarmDiskPipe.Read(commPipe);
                                    if (!(alertList is List<Alert>))
                                        throw new System.IO.InvalidDataException("Init: Alert List");

                                    Object fsPaths = AlarmDiskPipe.Read(commPipe);
                                    if (!(fsPaths is List<FileSysWatchPacket>))
                                    {
                                        // A string equal to FSC_SET_DEFAULT_PATH becomes a
                                        // one-entry list watching DEFAULT_FSC_WATCH_PATH. Any
                                        // other string passes through and leaves fsysPaths null in
                                        // the packet.
                                        if (fsPaths is String)
                                        {
                                            if ((String)fsPaths == ADDefines.FSC_SET_DEFAULT_PATH)
                                                fsPaths = new List<FileSysWatchPacket>(
                                                    new FileSysWatchPacket[] { new FileSysWatchPacket(ADDefines.DEFAULT_FSC_WATCH_PATH, true) });
                                        }
                                        else
                                            throw new System.IO.InvalidDataException("Init: File Paths");
                                    }

                                    Object sst = AlarmDiskPipe.Read(commPipe);
                                    if (!(sst is StartStopTimeLists))
                                        throw new System.IO.InvalidDataException("Init: Start/Stop Times");

                                    retval = new ServiceDataPacket_t
                                    {
                                        devices = devices as List<SMARTLogEntry>,
                                        alerts = alertList as List<Alert>,
                                        fsysPaths = fsPaths as List<FileSysWatchPacket>,
                                        startStopTimes = sst as StartStopTimeLists
                                    };
                                    break;
                                }
                            // No reply is read for these two commands, so retval stays the initial
                            // Object.
                            case WndSrvcCmd.GET_USB_DEV_LIST:
                                break;
                            case WndSrvcCmd.GET_PREVIOUS_ALERT_DATA:
                                break;
                            default:
                                retval = AlarmDiskPipe.Read(commPipe);
                                break;
                        }
                        // Sent only after the whole reply was read; an exception above skips it.
                        commPipe.Write(BitConverter.GetBytes(1), 0, 4); //Success
                    }
                    catch
                    {
                        retval = null;
                    }
                    finally
                    {
                        // Runs on success and on failure, so the next call starts with a new
                        // connection from Connect.
                        commPipe.Close();
                    }
                }
                else
                    retval = null;
            }
            return retval;
        }

        /// <summary>
        /// Returns true only when the command code, the data and the success value were all
        /// written. A connection failure or any exception gives false.
        /// </summary>
        public static bool Write(WndSrvcCmd command, Object data)
        {
            bool retval = false;
            lock (pipeLock)
            {
                if (Connect())
                {
                    try
                    {
                        commPipe.Write(BitConverter.GetBytes((Int32)command), 0, 4);
                        AlarmDiskPipe.Write(commPipe, data);
                        commPipe.Write(BitConverter.GetBytes(1), 0, 4); //Success
                        retval = true;
                    }
                    catch { retval = false; }
                    finally { commPipe.Close(); }
                }
            }
            return retval;
        }
    }
}
