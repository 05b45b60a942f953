/*
 * Loads the RPC structure definition from an embedded XML resource and turns it into byte offsets,
 * lengths and bit fields for the request and response headers. HttpRpc and RpcResponse use these
 * to place and read header bytes. The same document is queried later to encode commands by name or
 * by group, and to check response lengths per command. Numeric attributes are parsed as hex after
 * any "0x" is removed, so "0x1A" becomes 26. Encoding writes the total length big-endian, then the
 * request ID and modifier, into a header of mHeaderLength bytes and appends the payload.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace com.valvinix.rnd.tools.dll.MeDeviceRPC
{
    public class RpcDataBuilder
    {
        /// <summary>
        /// Request header layout; each value stays 0 when its item is missing from the definition.
        /// </summary>
        public byte mHeaderLength = 0;
        public byte mRpcTotalLength = 0;
        public byte mRpcTotalLengthPos = 0;
        public byte mRpcRequestIdLength = 0;
        public byte mRpcRequestIdPos = 0;
        public byte mRpcModifierLength = 0;
        public byte mRpcModifierPos = 0;

        /// <summary>
        /// Response header layout; RpcResponse reads Status, RequestId and Modifier as single bytes
        /// at these positions.
        /// </summary>
        public byte mResponseHeaderLength = 0;
        public byte mResponseRpcTotalLength = 0;
        public byte mResponseRpcTotalLengthPos = 0;
        public byte mResponseRpcRequestIdLength = 0;
        public byte mResponseRpcRequestIdPos = 0;
        public byte mResponseRpcModifierLength = 0;
        public byte mResponseRpcModifierPos = 0;
        public byte mResponseStatusLength = 0;
        public byte mResponseStatusPos = 0;

        /// <summary>
        /// DataDef is the byte holding the packed fields below; the Pos values after it are bit
        /// positions within that byte, not byte offsets.
        /// </summary>
        public byte mResponseDataDefLength = 0;
        public byte mResponseDataDefPos = 0;
        public byte mResponseDataTypeLength = 0;
        public byte mResponseDataTypePos = 0;
        public byte mResponseConversionFactorLength = 0;
        public byte mResponseConversionFactorPos = 0;
        public byte mResponseUnitLength = 0;
        public byte mResponseUnitPos = 0;
        public byte mResponseMeasureLength = 0;
        public byte mResponseMeasurePos = 0;

        private DataParser mDataParser = null;
        /// <summary>
        /// Holds the last error set by the constructor, CheckResponseData or BuildCommands;
        /// encoding calls do not set it.
        /// </summary>
        private RpcErrors mErrCode = RpcErrors.RpcOK;

        public byte RpcRequestHeaderLength { get { return mHeaderLength; } }

        public byte RpcResponseHeaderLength { get { return mResponseHeaderLength; } }

        public RpcErrors ErrCode { get { return mErrCode; } }

        public RpcDataBuilder()
        {
            mDataParser = new DataParser();

            System.Reflection.Assembly oAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null for a name it does not find, and the
            // StreamReader then throws from this constructor.
            StreamReader reader = new StreamReader(oAssembly.GetManifestResourceStream("MeDeviceRPC.StructDef.xml"));
            if (mDataParser.Load(reader) != string.Empty)
            {
                mErrCode = RpcErrors.DllInvalidRpcHeaderDefineFile;
                return;
            }

            // A missing item leaves its length and position at 0 instead of stopping construction.
            GetHeaderLength(@"//ns:RPCDescription/ns:RequestHeader", out mHeaderLength);
            GetStructDefine(@"//ns:RPCDescription/ns:RequestHeader/ns:Item[@Name='TotalLength']", out mRpcTotalLength, out mRpcTotalLengthPos);
            GetStructDefine(@"//ns:RPCDescription/ns:RequestHeader/ns:Item[@Name='RequestId']", out mRpcRequestIdLength, out mRpcRequestIdPos);
            GetStructDefine(@"//ns:RPCDescription/ns:RequestHeader/ns:Item[@Name='Modifier']", out mRpcModifierLength, out mRpcModifierPos);

            mErrCode = RpcErrors.RpcOK;
            GetHeaderLength(@"//ns:RPCDescription/ns:ResponseHeader", out mResponseHeaderLength);
            GetStructDefine(@"//ns:RPCDescription/ns:ResponseHeader/ns:Item[@Name='TotalLength']", out mResponseRpcTotalLength, out mResponseRpcTotalLengthPos);
            GetStructDefine(@"//ns:RPCDescription/ns:ResponseHeader/ns:Item[@Name='RequestId']", out mResponseRpcRequestIdLength, out mResponseRpcRequestIdPos);
            GetStructDefine(@"//ns:RPCDescription/ns:ResponseHeader/ns:Item[@Name='Modifier']", out mResponseRpcModifierLength, out mResponseRpcModifierPos);
            GetStructDefine(@"//ns:RPCDescription/ns:ResponseHeader/ns:Item[@Name='Status']", out mResponseStatusLength, out mResponseStatusPos);
            GetStructDefine(@"//ns:RPCDescription/ns:ResponseHeader/ns:Item[@Name='DataDef']", out mResponseDataDefLength, out mResponseDataDefPos);
            GetBitStructDefine(@"//ns:RPCDescription/ns:ResponseHeader/ns:Item[@Name='DataType']", out mResponseDataTypeLength, out mResponseDataTypePos);
            GetBitStructDefine(@"//ns:RPCDescription/ns:ResponseHeader/ns:Item[@Name='ConversionFactor']", out mResponseConversionFactorLength, out mResponseConversionFactorPos);
            GetBitStructDefine(@"//ns:RPCDescription/ns:ResponseHeader/ns:Item[@Name='Unit']", out mResponseUnitLength, out mResponseUnitPos);
            GetBitStructDefine(@"//ns:RPCDescription/ns:ResponseHeader/ns:Item[@Name='Measure']", out mResponseMeasureLength, out mResponseMeasurePos);
        }

        /// <summary>
        /// Reads HeaderLength as hex. A value of 0 gives DllInvalidRpcHeaderLength, and a missing
        /// node gives DllInvalidRpcHeaderDefineFile with the length left at 0.
        /// </summary>
        private RpcErrors GetHeaderLength(string pXpath, out byte pHeaderLength)
        {
            RpcErrors ret = RpcErrors.RpcOK;

            pHeaderLength = 0;
            XmlNode node = mDataParser.SelectSingleNode(mDataParser.mDoc.DocumentElement, pXpath);

            if (node != null)
            {
                pHeaderLength = Convert.ToByte(mDataParser.GetAttrValue(node, "HeaderLength").Replace("0x", string.Empty), 16);
                if (pHeaderLength < 1)
                {
                    ret = RpcErrors.DllInvalidRpcHeaderLength;
                }
            }
            else
            {
                ret = RpcErrors.DllInvalidRpcHeaderDefineFile;
            }

            return ret;
        }

        /// <summary>
        /// Reads Length and BytePos of a byte-aligned header item; returns false with both at 0
        /// when the item is not found.
        /// </summary>
        private bool GetStructDefine(string pXpath, out byte pRpcLength, out byte pRpcBytePos)
        {
            bool bRetVal = false;

            pRpcLength = 0;
            pRpcBytePos = 0;
            XmlNode node = mDataParser.SelectSingleNode(mDataParser.mDoc.DocumentElement, pXpath);
            if (node != null)
            {
                pRpcLength = Convert.ToByte(mDataParser.GetAttrValue(node, "Length").Replace("0x", string.Empty), 16);
                pRpcBytePos = Convert.ToByte(mDataParser.GetAttrValue(node, "BytePos").Replace("0x", string.Empty), 16);
                bRetVal = true;
            }
            return bRetVal;
        }

        /// <summary>
        /// Same for bit fields inside DataDef, using BitLength and BitPos; for example, BitPos 0x04
        /// with BitLength 0x02 selects bits 4 and 5.
        /// </summary>
        private bool GetBitStructDefine(string pXpath, out byte pBitLength, out byte pBitPos)
        {
            bool bRetVal = false;
            pBitLength = 0;
            pBitPos = 0;
            XmlNode node = mDataParser.SelectSingleNode(mDataParser.mDoc.DocumentElement, pXpath);
            if (node != null)
            {
                pBitLength = Convert.ToByte(mDataParser.GetAttrValue(node, "BitLength").Replace("0x", string.Empty), 16);
                pBitPos = Convert.ToByte(mDataParser.GetAttrValue(node, "BitPos").Replace("0x", string.Empty), 16);
                bRetVal = true;
            }
            return bRetVal;
        }

        private RpcErrors CheckHeaderParameters(byte pRequestId, byte pModifier)
        {
            RpcErrors ret = RpcErrors.RpcOK;

            // A request ID of 0 is rejected.
            if (pRequestId < 1)
            {
                ret = RpcErrors.ParameterError;
            }

            if (pModifier < 0)
            {
                ret = RpcErrors.ParameterError;
            }

            return ret;
        }

        private ushort GetCmdResponseDatalength(byte pRequestId, byte pModifier)
        {
            ushort dataLength = 0;
            // Matches only attributes written as "0x" plus two uppercase hex digits; for example,
            // ID 10 becomes "0x0A". Any other spelling finds nothing and gives length 0.
            string requestId = "0x" + pRequestId.ToString("X2");
            string modifier = "0x" + pModifier.ToString("X2");
            string xpath = "//ns:RPCDescription/ns:RPC-Commands/ns:Command[@RequestId='" + requestId + "' and @Modifier='" + modifier + "']/ns:ResponseData";
            XmlNode node = mDataParser.SelectSingleNode(mDataParser.mDoc.DocumentElement, xpath);
            if (node != null)
            {
                dataLength = Convert.ToUInt16(mDataParser.GetAttrValue(node, "Length").Replace("0x", string.Empty), 16);
            }
            return dataLength;
        }

        public byte[] BuildRpcCommand(string pCmdName, byte[] pData)
        {
            byte[] rpcCmd = null;
            // The name goes into the XPath unchanged; an unknown name returns null.
            string xPath = @"//ns:RPCDescription/ns:RPC-Commands/ns:Command[@Name='" + pCmdName + "']";
            XmlNode node = mDataParser.SelectSingleNode(mDataParser.mDoc.DocumentElement, xPath);
            if (node != null)
            {
                byte requestId = Convert.ToByte(mDataParser.GetAttrValue(node, "RequestId").Replace("0x", string.Empty), 16);
                byte modifier = Convert.ToByte(mDataParser.GetAttrValue(node, "Modifier").Replace("0x", string.Empty), 16);
                rpcCmd = EncodeData(requestId, modifier, pData);
            }

            return rpcCmd;
        }

        public byte[] EncodeData(byte pRequestId, byte pModifier, byte[] pData)
        {
            byte[] encodedData = null;

            if (pData != null)
            {
                encodedData = new byte[this.mHeaderLength + pData.Length];
            }
            else
            {
                encodedData = new byte[this.mHeaderLength];
            }

            // The length is stored big-endian in two bytes starting at mRpcTotalLengthPos. On a
            // little-endian machine GetBytes puts the low byte first, so a 6-byte header plus 3
            // data bytes writes 9 as 0x00, 0x09.
            byte[] tmpLength = BitConverter.GetBytes((short)encodedData.Length);
            // Lengths above 32767 leave both length bytes at 0.
            if (encodedData.Length <= short.MaxValue)
            {
                encodedData[this.mRpcTotalLengthPos] = tmpLength[1];
                encodedData[this.mRpcTotalLengthPos + 1] = tmpLength[0];
            }

            // With a rejected ID, the ID, modifier and payload bytes stay zero, but the length is
            // still filled in and the array is returned.
            if (CheckHeaderParameters(pRequestId, pModifier) == RpcErrors.RpcOK)
            {
                encodedData[this.mRpcRequestIdPos] = pRequestId;
                encodedData[this.mRpcModifierPos] = pModifier;

                if (pData != null)
                {
                    Array.Copy(pData, 0, encodedData, this.mHeaderLength, pData.Length);
                }
            }

            return encodedData;
        }

        /// <summary>
        /// Checks a reply against its request: the echoed ID, the echoed modifier, then the payload
        /// length (reply minus response header) against the command's ResponseData Length. The
        /// first mismatch is stored in ErrCode and returned. A command without ResponseData expects
        /// an empty payload.
        /// </summary>
        public RpcErrors CheckResponseData(byte[] pRequestData, byte[] pResponseData)
        {
            RpcErrors ret = RpcErrors.RpcOK;

            if (pRequestData[this.mRpcRequestIdPos] != pResponseData[this.mResponseRpcRequestIdPos])
            {
                this.mErrCode = RpcErrors.DllInvalidReturnedRequestId;
                return this.ErrCode;
            }

            if (pRequestData[this.mRpcModifierPos] != pResponseData[this.mResponseRpcModifierPos])
            {
                this.mErrCode = RpcErrors.DllInvalidReturnedModifier;
                return this.ErrCode;
            }

            ushort dataLength = GetCmdResponseDatalength(pResponseData[this.mResponseRpcRequestIdPos], pResponseData[this.mResponseRpcModifierPos]);
            if ((pResponseData.Length - this.mResponseHeaderLength) != dataLength)
            {
                this.mErrCode = RpcErrors.DllInvalidResponseData;
                return this.mErrCode;
            }

            return ret;
        }

        public byte[] StringToBytes(string pByteStr)
        {
            byte[] retVal = null;
            char[] delimiterChars = { ' ' };
            // Each "0x" becomes a space before splitting, so "0x01 0x2A" and "01 2A" both give
            // {0x01, 0x2A}. An empty or blank string returns null.
            string[] byteCharacters = pByteStr.Replace("0x", " ").Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
            if (byteCharacters.Length > 0)
            {
                retVal = new byte[byteCharacters.Length];
                for (int i = 0; i < byteCharacters.Length; i++)
                {
                    retVal[i] = Convert.ToByte(byteCharacters[i], 16);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Encodes every Command under the Queries group with the given Name into a dictionary
        /// keyed by each command's Name. An unmatched group gives an empty dictionary, and two
        /// commands with the same Name make Add throw.
        /// </summary>
        public RpcErrors BuildCommands(string pCmdGroupName, out Dictionary<string, byte[]> pCommands)
        {
            pCommands = null;
            this.mErrCode = RpcErrors.RpcOK;

            string xpath = @"//ns:RPCDescription/ns:Requests/ns:Queries[@Name='" + pCmdGroupName + "']/ns:Command";
            XmlNodeList param = mDataParser.SelectNodes(mDataParser.mDoc.DocumentElement, xpath);

            if (param != null)
            {
                pCommands = new Dictionary<string, byte[]>();
                foreach (XmlNode item in param)
                {
                    byte requestId = Convert.ToByte(mDataParser.GetAttrValue(item, "RequestId").Replace("0x", string.Empty), 16);
                    byte modifier = Convert.ToByte(mDataParser.GetAttrValue(item, "Modifier").Replace("0x", string.Empty), 16);
                    // An absent ParamValue gives null, so that request is header only.
                    byte[] paramValue = StringToBytes(mDataParser.GetAttrValue(item, "ParamValue"));
                    string itemName = mDataParser.GetAttrValue(item, "Name");
                    byte[] request = EncodeData(requestId, modifier, paramValue);
                    pCommands.Add(itemName, request);
                }
            }
            return this.mErrCode;
        } 
    }

}
