/*
 * Builds a CHECK_SIM_REQUEST XML document, passes it to the native checkSim export, and reads the
 * XML reply to decide whether the program may run. Reading the reply stores ACTIVE, UPDATE and
 * HWID in static fields that the three getters return. Until CallCerberus has run, the getters
 * therefore return false, false and an empty string.
 */
using System.Runtime.InteropServices;
using System;
using UnityEngine;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

public static class Cerberus
{
	private static bool active = false, update = false;
	private static string hwid = String.Empty;

	/// <summary>
	/// ReadCheckSimResponse returns this when the reply has no RETURN_CODE text, and IsOK then
	/// fails it because it is not in okErrorCodes.
	/// </summary>
	private const int internalErrorCode = -777;
	private const int timeOut = 3;
	private const bool saveLog = true;
	private static readonly int[] okErrorCodes = new int[]{ 0, 1 };

	public static bool CallCerberus (string softwareType, string versionNumber)
	{		
		string requestXMLString = WriteCheckSimRequest (softwareType, versionNumber);
		Debug.Log ("Request:\n"+requestXMLString);
        System.IntPtr memory = checkSim(requestXMLString);
		// The native call returns a pointer to an ANSI string, which is copied here into a managed
		// string.
		string responseXMLString = Marshal.PtrToStringAnsi(memory);
		Debug.Log ("Response:\n"+responseXMLString);

		int errorCode = ReadCheckSimResponse (responseXMLString);

		return IsOK (errorCode);
	}

	private static string WriteCheckSimRequest (string softwareType, string versionNumber)
	{
		StringBuilder stringBuilder = new StringBuilder ();
		XmlWriter xmlWriter = XmlWriter.Create (stringBuilder);

		xmlWriter.WriteStartElement ("CHECK_SIM_REQUEST");
		xmlWriter.WriteElementString ("SOFTWARE_TYPE", softwareType);
		xmlWriter.WriteElementString ("TIME_OUT", timeOut.ToString ());
		xmlWriter.WriteElementString ("SAVE_LOG", saveLog.ToString ().ToLowerInvariant ());
		xmlWriter.WriteElementString ("SOFTWARE_VERSION", versionNumber);
		xmlWriter.WriteFullEndElement ();

		xmlWriter.Close ();

		// An XmlWriter that writes into a StringBuilder declares utf-16 in its XML declaration,
		// and this swaps that name for utf-8 in the returned text.
		stringBuilder.Replace(Encoding.Unicode.WebName, Encoding.UTF8.WebName);

		return stringBuilder.ToString ();
	}
    
    [DllImport("JALTALORCerberusSRA",EntryPoint="checkSim")]
    public static extern System.IntPtr checkSim(string request);

	private static int ReadCheckSimResponse (string response)
	{
		int returnCode = internalErrorCode;
		string lastNodeName = string.Empty;

		XmlReader xmlReader = XmlReader.Create (new System.IO.StringReader (response));
		
		while (xmlReader.Read ()) {
			switch (xmlReader.NodeType) {

			case XmlNodeType.Element:
				lastNodeName = xmlReader.Name;
				break;

			case XmlNodeType.Text:
				// Each text node is matched to the element name seen just before it. Clearing
				// lastNodeName afterwards keeps a later text node from being credited to the same
				// element.
				switch (lastNodeName) {
				case "RETURN_CODE":
					// int.Parse and bool.Parse throw on malformed values, and nothing in this
					// class catches that, so the exception reaches CallCerberus's caller.
					returnCode = int.Parse (xmlReader.Value);
					break;
				case "ACTIVE":
					active = bool.Parse (xmlReader.Value);
					break;
				case "UPDATE":
					update = bool.Parse (xmlReader.Value);
					break;
				case "HWID":
					hwid = xmlReader.Value;
					break;
				}
				lastNodeName = string.Empty;
				break;
			}
		}
		
		xmlReader.Close ();

		return returnCode;
	}

	private static bool IsOK (int errorCode)
	{
		// A return code of 0 or 1 passes only if the reply also set ACTIVE to true. Any other code
		// fails whatever ACTIVE holds.
		for (int i=0; i<okErrorCodes.Length; i++) {
			if (okErrorCodes [i] == errorCode)
				return active;
		}
		return false;
	}

	public static bool IsExecutionAllowed () { return active; }
	public static bool IsUpdateAllowed () { return update; }
	public static string GetHWID () { return hwid; }
}
