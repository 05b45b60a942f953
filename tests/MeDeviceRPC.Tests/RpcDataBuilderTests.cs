/*
 * Checks RpcDataBuilder and RpcResponse on fixed bytes. Commands are built by name or by group.
 * Answers are checked against their request by length, request id and modifier. A response is
 * decoded from its header fields: status at byte 5, DataDef at byte 6, with data from byte 8 on.
 */
using System.Collections.Generic;
using Xunit;

namespace com.valvinix.rnd.tools.dll.MeDeviceRPC.Tests
{
    public class RpcDataBuilderTests
    {
        private RpcDataBuilder mBuilder = new RpcDataBuilder();

        [Fact]
        public void BuildRpcCommandWritesTheHeaderOfTheNamedCommand()
        {
            byte[] command = mBuilder.BuildRpcCommand("SerialNumber", new byte[] { 0xAA });

            // Bytes 0-1 hold the big-endian total length, 9 = 8 header bytes + 1 data byte; byte 3
            // is the request id 0x20; the extra byte is appended at offset 8.
            Assert.Equal(new byte[] { 0x00, 0x09, 0x00, 0x20, 0x00, 0x00, 0x00, 0x00, 0xAA }, command);
            // An unknown command name gives null instead of a frame.
            Assert.Null(mBuilder.BuildRpcCommand("NoSuchCommand", null));
            // Space-separated hex tokens become one byte each.
            Assert.Equal(new byte[] { 0x01, 0x0A }, mBuilder.StringToBytes("0x01 0x0A"));
        }

        [Fact]
        public void BuildCommandsEncodesEachCommandOfTheGroup()
        {
            Dictionary<string, byte[]> commands;

            Assert.Equal(RpcErrors.RpcOK, mBuilder.BuildCommands("Measurements", out commands));
            // The keys are compared in order, so the group must list Voltage, Current and
            // Temperature in that sequence.
            Assert.Equal(new[] { "Voltage", "Current", "Temperature" }, commands.Keys);
            // Temperature is id 0x10, modifier 0x03; with no data the length is just the 8-byte
            // header.
            Assert.Equal(new byte[] { 0x00, 0x08, 0x00, 0x10, 0x03, 0x00, 0x00, 0x00 }, commands["Temperature"]);

            mBuilder.BuildCommands("NoSuchGroup", out commands);
            // An unknown group still yields an empty dictionary, not null; the returned status is
            // not checked here.
            Assert.Empty(commands);
        }

        [Fact]
        public void CheckResponseDataComparesTheAnswerWithItsRequest()
        {
            byte[] request = mBuilder.BuildRpcCommand("Voltage", null);

            // The Voltage request is id 0x10, modifier 0x01; a 10-byte answer with DataDef 0x41
            // and two data bytes passes.
            Assert.Equal(RpcErrors.RpcOK, mBuilder.CheckResponseData(request, new byte[] { 0x00, 0x0A, 0x00, 0x10, 0x01, 0x00, 0x41, 0x00, 0x34, 0x12 }));
            // The same UInt16 DataDef without its two data bytes is rejected as invalid data.
            Assert.Equal(RpcErrors.DllInvalidResponseData, mBuilder.CheckResponseData(request, new byte[] { 0x00, 0x08, 0x00, 0x10, 0x01, 0x00, 0x41, 0x00 }));
            // Only byte 3 differs (0x11 instead of 0x10), so the id check fails while the length
            // is fine.
            Assert.Equal(RpcErrors.DllInvalidReturnedRequestId, mBuilder.CheckResponseData(request, new byte[] { 0x00, 0x0A, 0x00, 0x11, 0x01, 0x00, 0x41, 0x00, 0x34, 0x12 }));
            // Only byte 4 differs (0x02 instead of 0x01), giving the modifier error.
            Assert.Equal(RpcErrors.DllInvalidReturnedModifier, mBuilder.CheckResponseData(request, new byte[] { 0x00, 0x0A, 0x00, 0x10, 0x02, 0x00, 0x41, 0x00, 0x34, 0x12 }));
        }

        [Fact]
        public void RpcResponseReadsHeaderAndData()
        {
            // DataDef 0x65: DataType UInt16, factor 10^1, Unit mVA, Measure Voltage
            RpcResponse response = new RpcResponse(mBuilder, new byte[] { 0x00, 0x0A, 0x00, 0x10, 0x01, 0x00, 0x65, 0x00, 0x40, 0x9C });

            // 0x65 is 0110 0101: bits 0-1 = 1, bits 2-3 = 1, bits 4-5 = 2, bits 6-7 = 1.
            Assert.Equal(RpcErrors.RpcOK, response.Status);
            Assert.Equal(0x10, response.RequestId);
            Assert.Equal(0x01, response.Modifier);
            Assert.Equal(RpcDataTypes.UInt16, response.DataType);
            Assert.Equal(10, response.ConversionFactor);
            Assert.Equal(Units.mVA, response.Unit);
            Assert.Equal(Measures.Voltage, response.Measure);
            // The data bytes are little-endian: 0x40 + 0x9C·256 = 40000, returned without applying
            // the factor 10.
            Assert.Equal(40000, response.AsUInt16());

            RpcResponse text = new RpcResponse(mBuilder, new byte[] { 0x00, 0x0A, 0x00, 0x20, 0x00, 0x08, 0x02, 0x00, 0x4F, 0x4B });
            // Status byte 0x08 decodes as NotInTestmode, and DataDef 0x02 selects the String type.
            Assert.Equal(RpcErrors.NotInTestmode, text.Status);
            Assert.Equal(RpcDataTypes.String, text.DataType);
            Assert.Equal("OK", text.AsString());
        }
    }
}
