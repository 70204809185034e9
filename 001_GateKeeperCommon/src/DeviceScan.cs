/*
 * Holds the values of one scan of a device, all settable with no checks, and ToString renders
 * every field as one comma-separated line of name = value pairs.
 */
using System;

namespace GateKeeper.Common
{
	public class DeviceScan
	{
		public DateTime Time	{get;set;}
		public DeviceType DeviceType	{get;set;}
		public string DeviceID	{get;set;}
		public int RSSI			{get;set;}
		public int Motion		{get;set;}
		public int Battery		{get;set;}
		public int FirmwareVersion	{get;set;}
		public int Button			{get;set;}
		public int AdvMode			{get;set;}
		public ushort Count			{get;set;}
		public uint OTP				{get;set;}

		public override string ToString()
		{
			// Fields appear in declaration order, but FirmwareVersion is labelled Version,
			// DeviceID is labelled ID and DeviceType is labelled Type.
			return string.Format("Time = {0}, Type = {1}, ID = {2}, RSSI = {3}, Motion = {4}, Battery = {5}, Version = {6}, Button = {7}, AdvMode = {8}, Count = {9}, OTP = {10}",
				Time, DeviceType, DeviceID, RSSI, Motion, Battery, FirmwareVersion, Button, AdvMode, Count, OTP);
		}
	}
}
