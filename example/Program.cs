/*
 * Runs one session against a device whose address is the first argument: it authenticates, enters
 * test mode, sends every command of the "Measurements" group, reads the serial number and leaves
 * test mode. For each step it prints the returned status. For each measurement it also prints the
 * raw value, the DataDef fields and the result of checking the answer against its request. Every
 * printed line goes both to the console and to a log file in the working directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace com.valvinix.rnd.tools.dll.MeDeviceRPC.Example
{
    public class Program
    {
        /// <summary>
        /// The directory carries a trailing separator because LibraryTests finds the log file at
        /// the directory string plus the file name.
        /// </summary>
        private static Logger mLogger = new Logger(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar, "MeDeviceRPC.log");

        private static void Print(string pLine)
        {
            Console.WriteLine(pLine);
            mLogger._Write(pLine);
        }

        public static void Main(string[] pArgs)
        {
            HttpRpc rpc = new HttpRpc();
            Print("MeDeviceRPC " + BaseRpc.GetDllVersion());
            // pArgs[0] must be present, or indexing throws before any request is sent.
            Print("Authenticate: " + rpc.Authenticate(pArgs[0]));
            Print("EnterTestMode: " + rpc.EnterTestMode());

            Dictionary<string, byte[]> commands;
            rpc.RpcBuilder.BuildCommands("Measurements", out commands);
            foreach (KeyValuePair<string, byte[]> command in commands)
            {
                RpcResponse response;
                RpcErrors status = rpc.Send(command.Value, out response);
                // AsUInt16 is the raw value; the conversion factor is printed beside it and not
                // applied.
                Print(command.Key + ": " + status + ", " + response.AsUInt16() + " (factor " + response.ConversionFactor + ", unit " + response.Unit + ", measure " + response.Measure + "), check " + rpc.RpcBuilder.CheckResponseData(command.Value, response.ResponseData));
            }

            RpcResponse serialNumber;
            RpcErrors serialStatus = rpc.Send(rpc.RpcBuilder.BuildRpcCommand("SerialNumber", null), out serialNumber);
            Print("SerialNumber: " + serialStatus + ", " + serialNumber.AsString());
            Print("ExitTestMode: " + rpc.ExitTestMode());
        }
    }
}
