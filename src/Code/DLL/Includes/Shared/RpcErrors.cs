using System;

namespace com.valvinix.rnd.tools.dll.MeDeviceRPC
{
	/// <summary>
	/// Values match the raw field decoded by RpcResponse.Unit.
	/// </summary>
	public enum Units 
	{
		None	= 0x00,
		VA		= 0x01,					// Einheit der Messung VA
		mVA		= 0x02,					// Einheit der Messung 10mVA
		µVA		= 0x03,					// Einheit der Messung µVA
	}

	public enum Measures
	{
		None			= 0x00,			
		Voltage			= 0x01,
		Current			= 0x02, 
		Temperature		= 0x03,
	}

	public enum RpcDataTypes
	{
		Int8		= 0x00,				// 8 Bit Integer
		UInt16		= 0x01,				// unsigned 16 Bit Integer
		String      = 0x02,				// Text String, Text muss in ASCII formatiert sein
		ByteArray	= 0x03,				// Array of Bytes, bit Format object-spezifisch
	}

	/// <summary>
	/// Values below 0x20 arrive as the status byte of a device reply and are cast straight to this
	/// enum, so an unlisted byte still yields a value with no name. GetResponse keeps polling as
	/// long as it sees RpcBusy.
	/// </summary>
	public enum RpcErrors
	{
		RpcOK				= 0x00,				// ok, ohne Fehler (TestCase: OTC_Communication_012)
		RpcBusy				= 0x01,				// Bearbeitungsstatus: im Hintergrund wird ein RPC Befehl vom Typ Query ausgeführt
		AuthenticationError = 0x04,				// Fehler bei der Websocket-Authentifizierung (Mleg)
		ParameterError		= 0x05,				// Fehler im Parameter des RPC-Requests
		HandshakeFailed		= 0x06,				// Fehler beim Websocket-Handshake (Mleg)
		ExitTestmodeFailed	= 0x07,
		NotInTestmode		= 0x08,				// RPC-Request ohne Websocket-Authentifizierung angefordert (Mleg)
		AuthTimeoutError	= 0x09,				// zeitliche Überschreitung des Authentifizierungssequenz (Mleg)
		IOErrorHigh			= 0x0A,				// Das Status-Signal ist logisch High (TestCase: OTC_Communication_013)
		IOErrorLow			= 0x0B,				// Das Status-Signal ist logisch Low (TestCase: OTC_Communication_013)
		COMM_N_Error	    = 0x0C,				// Der Gerätestatus ist "Normal"
		COMM_F_Error	    = 0x0D,				// Der Gerätestatus ist "Fail" (Warning)
		COMM_XU_Error	    = 0x0E,				// Der Gerätestatus ist "not OK" aufgrund Unterspannung (Error)
		COMM_XS_Error	    = 0x0F,				// Der Gerätestatus ist "not OK" aufgrund Fehleranforderung ausserhalb des Systems (Error)
		HandlingError		= 0x10,				// Der Gerätestatus ist "not OK" aufgrund Fehleranforderung des Slave-Geräts über SPS-Bus(Error)
		TestmodeError		= 0x11,				// Der Gerätestatus ist "not OK" aufgrund Testmodus (Error)
		ResponseError		= 0x12,				// ResponseError
		TestNotSupported	= 0x13,				// TestNotSupported
		SPSComError		    = 0x15,				// SPSComError
		LengthError			= 0x19,				// LengthError
		FailSafeError		= 0x1A,				// FailSafeError
					
		/// <summary>
		/// The values from here on are produced by this library and lie above the device status
		/// codes listed.
		/// </summary>
		DllSendRequestFailed					= 101,
		DllGetResponseExceptionError			= 103,
		DllResponseTimeOut						= 104,
		DllInvalidReturnedRequestId				= 105,
		DllInvalidReturnedModifier				= 106,
		DllInvalidResponseData					= 107,
		DllInvalidRpcHeaderDefineFile			= 108,
		DllInvalidRpcHeaderLength				= 109,
		DllRequestTimeOut						= 110
	}
}
