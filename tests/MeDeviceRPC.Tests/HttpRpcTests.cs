using System;
using System.Net;
using System.Net.Sockets;
using com.valvinix.rnd.tools.dll.MeDeviceRPC.Stubs;
using Xunit;

namespace com.valvinix.rnd.tools.dll.MeDeviceRPC.Tests
{
    public class HttpRpcTests : IDisposable
    {
        private string mUrl = FreeUrl();
        private DeviceStandIn mDevice = null;
        private HttpRpc mRpc = new HttpRpc();

        public HttpRpcTests()
        {
            mDevice = new DeviceStandIn(mUrl, "SN123456", 230, 16, 42);
        }

        public void Dispose()
        {
            mDevice.Stop();
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, which is read and then released so that a
        /// listener can bind it or, as in AuthenticateFailsWhenNoDeviceAnswers, so that nothing
        /// answers there.
        /// </summary>
        private static string FreeUrl()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        [Fact]
        public void SessionReadsTheVoltageInTestMode()
        {
            RpcResponse response;

            Assert.Equal(RpcErrors.RpcOK, mRpc.Authenticate(mUrl));
            Assert.Equal(RpcErrors.RpcOK, mRpc.EnterTestMode());
            Assert.Equal(RpcErrors.RpcOK, mRpc.Send(mRpc.RpcBuilder.BuildRpcCommand("Voltage", null), out response));
            Assert.Equal(230, response.AsUInt16());
            Assert.Equal(Units.VA, response.Unit);
            Assert.Equal(Measures.Voltage, response.Measure);
            Assert.Equal(RpcErrors.RpcOK, mRpc.ExitTestMode());
            Assert.Equal(RpcErrors.ExitTestmodeFailed, mRpc.ExitTestMode());
        }

        [Fact]
        public void AuthenticateFailsWhenNoDeviceAnswers()
        {
            Assert.Equal(RpcErrors.DllSendRequestFailed, mRpc.Authenticate(FreeUrl()));
        }

        [Fact]
        public void SendRequestSendsTheFrameOfIdAndModifier()
        {
            RpcResponse response;
            mRpc.Authenticate(mUrl);
            mRpc.EnterTestMode();

            Assert.Equal(RpcErrors.RpcOK, mRpc.SendRequest(0x10, 0x03, null, out response));
            Assert.Equal(42, response.AsUInt16());
            Assert.Equal(RpcErrors.TestNotSupported, mRpc.SendRequest(0x7F, 0x00, null, 1000, out response));
        }

        [Fact]
        public void DeviceRefusesTestModeBeforeAuthentication()
        {
            Assert.Equal(RpcErrors.RpcOK, mRpc.Authenticate(mUrl));
            // the device restarts: it keeps its URL but is no longer authenticated
            mDevice.Stop();
            mDevice = new DeviceStandIn(mUrl, "SN123456", 230, 16, 42);

            Assert.Equal(RpcErrors.NotInTestmode, mRpc.EnterTestMode());
        }
    }
}
