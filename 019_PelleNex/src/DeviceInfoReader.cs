/*
 * Reads a revision code and a text string from a USB device, holding the shared DeviceMutex for
 * each whole request and response exchange. Both methods send a six-byte request carrying the
 * report id and target, let CheckResponse adjust the return code, and return an empty string when
 * it is not default. Defining TRACE keeps the Trace failure messages compiled in.
 */
#define TRACE

using GNDeviceInterface;
using System;
using System.Diagnostics;
using System.Threading;

internal sealed class DeviceInfoReader : DeviceBase
{
	internal static string ReadRevisionCode(byte reportId, ushort deviceAddress, GNDeviceInterface deviceInterface, byte target, out GN_USB_RetCode retCode)
	{
		string result = string.Empty;
		retCode = default(GN_USB_RetCode);
		try
		{
			try
			{
				// A thread that gets AbandonedMutexException still owns the mutex, so the exchange
				// goes on.
				DeviceMutex.WaitOne();
			}
			catch (AbandonedMutexException)
			{
			}
			byte[] request = new byte[] { 0, 0, 0, 70, 2, 2 };
			// Bytes 0 and 2 of the template are overwritten here and below.
			request[0] = reportId;
			byte[] response = new byte[63];
			request[2] = target;
			retCode = deviceInterface.GN_USB_WriteProtocolDataWait(deviceAddress, request, response);
			CheckResponse(response, ref retCode);
			if (retCode == default(GN_USB_RetCode))
			{
				try
				{
					// Any formatting exception is swallowed, leaving the result empty.
					result = string.Format(StringTable.Get(-40846250), response[7], response[8]).ToUpper();
				}
				catch
				{
				}
			}
			else
			{
				Trace.WriteLine(StringTable.Get(-40846529) + retCode);
			}
		}
		finally
		{
			DeviceMutex.ReleaseMutex();
		}
		return result;
	}

	internal static string ReadAsciiString(byte reportId, ushort deviceAddress, GNDeviceInterface deviceInterface, byte target, out GN_USB_RetCode retCode)
	{
		string result = string.Empty;
		retCode = default(GN_USB_RetCode);
		try
		{
			try
			{
				DeviceMutex.WaitOne();
			}
			catch (AbandonedMutexException)
			{
			}
			byte[] request = new byte[] { 0, 0, 0, 70, 2, 3 };
			request[0] = reportId;
			byte[] response = new byte[63];
			request[2] = target;
			retCode = deviceInterface.GN_USB_WriteProtocolDataWait(deviceAddress, request, response);
			CheckResponse(response, ref retCode);
			if (retCode == default(GN_USB_RetCode))
			{
				try
				{
					string text = string.Empty;
					int index = 7;
					// Byte 6 gives the payload length, and copying starts at byte 7 and stops
					// early at a zero byte. For example, a length of 3 reads bytes 7 to 9.
					while (index < (int)response[6] + 7)
					{
						if (response[index] == 0)
						{
							break;
						}
						text += (char)response[index];
						index++;
					}
					result = text;
				}
				catch
				{
				}
			}
			else
			{
				Trace.WriteLine(StringTable.Get(-40846481) + retCode);
			}
		}
		finally
		{
			DeviceMutex.ReleaseMutex();
		}
		return result;
	}
}
