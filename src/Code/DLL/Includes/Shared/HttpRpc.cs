/*
 * Sends device RPC commands as HTTP POSTs and wraps the replies. HttpRpc posts each encoded
 * command with a WebClient and checks that the reply echoes the request ID and modifier. It then
 * keeps posting a prebuilt GetResponse command until the device stops reporting busy. RpcResponse
 * reads the status, the IDs and the bit-packed data definition of a reply, using offsets from
 * RpcDataBuilder. Authenticate must run first because it is the only place the target URI is set.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace com.valvinix.rnd.tools.dll.MeDeviceRPC
{
    public class RpcResponse  
    {
        private RpcDataBuilder mRpcDataBuilder = null;
        private byte[] mResponseData = null;

        public RpcErrors Status { get { return (RpcErrors)mResponseData[mRpcDataBuilder.mResponseStatusPos]; } }
        public byte RequestId { get { return mResponseData[mRpcDataBuilder.mResponseRpcRequestIdPos]; } }
        public byte Modifier { get { return mResponseData[mRpcDataBuilder.mResponseRpcModifierPos]; } }
        public byte[] ResponseData { get { return mResponseData; } }

        /// <summary>
        /// Builds a mask of pBitLength set bits starting at pBitPos and ANDs it with the byte,
        /// leaving the bits in place. For example, pos 2 and length 3 give 4+8+16 = 0x1C, so 0xFF
        /// yields 0x1C.
        /// </summary>
        private byte GetBitValue(byte pByteData, byte pBitPos, byte pBitLength)
        {
            byte filter = 0;
            for (int i = pBitPos; i < (pBitPos + pBitLength); i++)
            {
                filter += (byte)Math.Pow(2, i);
            }
            return (byte)(pByteData & filter);
        }

        public RpcDataTypes DataType 
        { 
            get {
                // The masked value is compared without shifting; any value other than 0 to 3 falls
                // back to String.
                byte bitval = GetBitValue(mResponseData[mRpcDataBuilder.mResponseDataDefPos], mRpcDataBuilder.mResponseDataTypePos, mRpcDataBuilder.mResponseDataTypeLength);
                switch (bitval)
                {
                    case 0x00:
                        return RpcDataTypes.Int8;

                    case 0x01:
                        return RpcDataTypes.UInt16;

                    case 0x02:
                        return RpcDataTypes.String;

                    case 0x03:
                        return RpcDataTypes.ByteArray;

                }
                return RpcDataTypes.String;
            } 
        }

        public int ConversionFactor 
        { 
            get {
                int bitval =  GetBitValue(mResponseData[mRpcDataBuilder.mResponseDataDefPos], mRpcDataBuilder.mResponseConversionFactorPos, mRpcDataBuilder.mResponseConversionFactorLength);
                // Shifted down to the field's own value and used as a power of ten: a value of 2
                // gives 100, and 0 gives 1.
                bitval >>= mRpcDataBuilder.mResponseConversionFactorPos;
                return (int)Math.Pow(10, bitval);
            } 
        }

        public Units Unit
        { 
            get {
                int bitval =  GetBitValue(mResponseData[mRpcDataBuilder.mResponseDataDefPos], mRpcDataBuilder.mResponseUnitPos, mRpcDataBuilder.mResponseUnitLength);
                // After shifting, 0 to 3 map to the Units members; any other value gives None.
                bitval = bitval >> mRpcDataBuilder.mResponseUnitPos;

                switch (bitval)
                {
                    case 0x00:
                        return Units.None;

                    case 0x01:
                        return Units.VA;

                    case 0x02:
                        return Units.mVA;

                    case 0x03:	
                        return Units.µVA;

                }
                return Units.None;
            } 
        }

        public Measures Measure
        { 
            get {
                int bitval = GetBitValue(mResponseData[mRpcDataBuilder.mResponseDataDefPos], mRpcDataBuilder.mResponseMeasurePos, mRpcDataBuilder.mResponseMeasureLength);
                bitval = bitval >> mRpcDataBuilder.mResponseMeasurePos;

                switch (bitval)
                {
                    case 0x00 :  
                        return Measures.None;

                    case 0x01:
                        return Measures.Voltage;


                    case 0x02:
                        return Measures.Current;


                    case 0x03:
                        return Measures.Temperature;
                }
                return Measures.None;
            } 
        }

        public RpcResponse(RpcDataBuilder pRpcDataBuilder, byte[] pResponseData)
        {
            mRpcDataBuilder = pRpcDataBuilder;
            mResponseData = pResponseData;
        }

        public string AsString()
        {
            // The payload is everything after the response header; a reply shorter than the header
            // gives a negative array size and throws.
            byte[] bytes = new byte[mResponseData.Length - mRpcDataBuilder.mResponseHeaderLength];
            Array.Copy(mResponseData, mRpcDataBuilder.mResponseHeaderLength, bytes, 0, bytes.Length);
            return System.Text.Encoding.Default.GetString(bytes, 0, bytes.Length);
        }

        public ushort AsUInt16()
        {
            byte[] bytes = new byte[mResponseData.Length - mRpcDataBuilder.mResponseHeaderLength];
            Array.Copy(mResponseData, mRpcDataBuilder.mResponseHeaderLength, bytes, 0, bytes.Length);
            // Reads the first two payload bytes in the machine's byte order; fewer than two bytes
            // throws.
            return BitConverter.ToUInt16(bytes, 0);
        }

    }

	public class HttpRpc : BaseRpc
	{
		private Uri mUri = null;
		private string mUrl = null;
		private byte[] mGetResponseCmd = null;
		private System.Net.WebClient mWebClient = new System.Net.WebClient();

		public HttpRpc(uint pMaxRequestTime, uint pMaxResponseTime)
		{
			// Built once here and reused for every poll in GetResponse.
			mGetResponseCmd = this.RpcBuilder.BuildRpcCommand("GetResponse", null);
			// Clearing the default proxy affects every WebRequest in the process, not just this
			// instance.
			WebRequest.DefaultWebProxy = null;

		}

		public HttpRpc()
		{
			mGetResponseCmd = this.RpcBuilder.BuildRpcCommand("GetResponse", null);
			WebRequest.DefaultWebProxy = null;
		}

		public override RpcErrors Send(byte[] pRpcData, 
										uint pMaxResponseTime, 
										out RpcResponse pRpcResponse)
		{
			return this.SendRpc(pRpcData, out pRpcResponse);
		}

		public override RpcErrors Send(byte[] pRpcData, 
										out RpcResponse pRpcResponse)
		{
			return this.SendRpc(pRpcData, out pRpcResponse);
		}

		public override RpcErrors Authenticate(string pDeviceUrl)
		{
			RpcErrors ret = RpcErrors.RpcOK;
			mUrl = pDeviceUrl;
			mUri = new Uri(mUrl);
			// Disables the Expect: 100-continue handshake for this host, so POST bodies are sent
			// at once.
			ServicePointManager.FindServicePoint(this.mUri).Expect100Continue = false;

			mWebClient.Proxy = null;

			try
			{
				byte[] randomNoCmd = this.RpcBuilder.BuildRpcCommand("RandomNo", null);
				RpcResponse randomResponse;
				ret = SendRpc(randomNoCmd, out randomResponse);
				if (ret == RpcErrors.RpcOK)
				{
					// Each payload byte after the header is bitwise inverted (0x3C becomes 0xC3),
					// and the result is appended to the InverseRandomNo command.
					byte[] randomNo = new byte[randomResponse.ResponseData.Length - this.RpcBuilder.RpcResponseHeaderLength];
					for (int i = this.RpcBuilder.RpcResponseHeaderLength; i < randomResponse.ResponseData.Length; i++)
					{
						randomNo[i - this.RpcBuilder.RpcResponseHeaderLength] = (byte)~(randomResponse.ResponseData[i]);
					}
					RpcResponse inverseResponse = null;
					List<byte> inverseRandomCmd = new List<byte>(RpcBuilder.BuildRpcCommand("InverseRandomNo", null));
					inverseRandomCmd.AddRange(randomNo);
					// Only the low byte of the big-endian total length, at mRpcTotalLengthPos+1,
					// is rewritten to the grown count; the high byte keeps what EncodeData wrote.
					inverseRandomCmd[RpcBuilder.mRpcTotalLengthPos + 1] = (byte)inverseRandomCmd.Count;
					ret = SendRpc(inverseRandomCmd.ToArray(), out inverseResponse);
				}
				else
				{
					return ret;
				}
			}
			catch (Exception)
			{
				// This also catches exceptions raised while polling in GetResponse, which is not
				// guarded itself.
				ret = RpcErrors.DllGetResponseExceptionError;
			}
			return ret;
		}

		public override RpcErrors EnterTestMode()
		{
			byte[] enter = this.RpcBuilder.BuildRpcCommand("EnterTestMode", null);
			RpcResponse resp;
			return SendRpc(enter, out resp);
		}

		public override RpcErrors ExitTestMode()
		{
			byte[] exit = this.RpcBuilder.BuildRpcCommand("ExitTestMode", null);
			RpcResponse resp;
			return SendRpc(exit, out resp);
		}

		public override RpcErrors SendRequest(byte pRequestId, 
											byte pModifier, 
											byte[] pData, 
											uint pMaxResponseTime, 
											out RpcResponse pResponse)
		{
			return this.SendRpc(this.RpcBuilder.EncodeData(pRequestId, pModifier, pData), out pResponse);
		}

		public override RpcErrors SendRequest(byte pRequestId, 
											byte pModifier, 
											byte[] pData, 
											out RpcResponse pResponse)
		{
			return this.SendRpc(this.RpcBuilder.EncodeData(pRequestId, pModifier, pData), out pResponse);
		}

		/// <summary>
		/// Polls by posting GetResponse until a non-busy status arrives or about 10 seconds pass,
		/// and pResponse holds the last reply received. Empty replies are retried at once without
		/// the 10 ms sleep. RpcOK or any device error code ends polling and is returned unchanged.
		/// Exceptions from UploadData propagate to the caller.
		/// </summary>
		private RpcErrors GetResponse(out RpcResponse pResponse)
		{
			pResponse = null;
			RpcErrors ret = RpcErrors.RpcOK;
			byte[] responseData = null;
			System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
			stopWatch.Start();

			do
			{
				responseData = mWebClient.UploadData(mUri, mGetResponseCmd);
				pResponse = new RpcResponse(this.RpcBuilder, responseData);

				if (responseData.Length > 0)
				{
					// A reply shorter than the response header cannot carry a status byte, so
					// polling ends with DllInvalidResponseData.
					if (responseData.Length < this.RpcBuilder.RpcResponseHeaderLength)
					{
						ret = RpcErrors.DllInvalidResponseData;
						return ret;
					}
					if (responseData[this.RpcBuilder.mResponseStatusPos] != (byte)RpcErrors.RpcBusy)
					{
						ret = (RpcErrors)responseData[this.RpcBuilder.mResponseStatusPos];
						return ret;
					}
					System.Threading.Thread.Sleep(10);
				}
			}while(stopWatch.ElapsedMilliseconds <= 10000);

			ret = RpcErrors.DllResponseTimeOut;

			return ret;
		}

		/// <summary>
		/// True only when the request is at least one request header long and the reply echoes its
		/// request ID and modifier. The reply length is not checked, so a short reply throws an
		/// index error that SendRequest reports as DllSendRequestFailed.
		/// </summary>
		private bool CheckResponseHeader(byte[] pRequest, byte[] pResponse)
		{
			bool bRetVal = false;
			if (pRequest.Length >= RpcBuilder.RpcRequestHeaderLength)
			{
				if (pRequest[RpcBuilder.mRpcRequestIdPos] == pResponse[RpcBuilder.mResponseRpcRequestIdPos] &&
					pRequest[RpcBuilder.mRpcModifierPos] == pResponse[RpcBuilder.mResponseRpcModifierPos])
				{
					bRetVal = true;
				}
			}
			return bRetVal;
		}

		/// <summary>
		/// Makes one POST and returns the immediate reply's status. It returns
		/// DllInvalidResponseData on a header mismatch and DllSendRequestFailed on any exception;
		/// in both failure cases pResponse stays null.
		/// </summary>
		private RpcErrors SendRequest(byte[] pRequestCmd, out RpcResponse pResponse)
		{
			RpcErrors ret = RpcErrors.RpcOK;
			pResponse = null;

			byte[] rpcResponse = null;
			try
			{
				rpcResponse = mWebClient.UploadData(mUri, pRequestCmd);

				if (!CheckResponseHeader(pRequestCmd, rpcResponse))
				{
					ret = RpcErrors.DllInvalidResponseData;
				}
				else
				{
					pResponse = new RpcResponse(RpcBuilder, rpcResponse);
					ret = pResponse.Status;
				}
			}
			catch (Exception)
			{
				ret = RpcErrors.DllSendRequestFailed;
			}
			return ret;
		}

        /// <summary>
        /// Sends the command and retries once when no valid immediate reply came back. Otherwise it
        /// ignores that reply's status and returns the result of polling GetResponse. If both
        /// attempts fail, the second attempt's error is returned with pResponse null.
        /// </summary>
        private RpcErrors SendRpc(byte[] pRequestCmd, out RpcResponse pResponse)
        {
            pResponse = null;
            RpcResponse response = null;
            RpcErrors ret = SendRequest(pRequestCmd, out response);
            if (response == null)
            {
                ret = SendRequest(pRequestCmd, out response);
            }
            if (response == null)
            {
                return ret;
            }
            return GetResponse(out pResponse);
        }
	}
}
