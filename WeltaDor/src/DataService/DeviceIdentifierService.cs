/*
 * Returns the ProcessorId of the first Win32_Processor WMI instance as a string; any failure, or
 * no instance at all, ends in an exception.
 */
using System;
using System.Management;

namespace WeltaDor.DataService
{
	public static class DeviceIdentifierService
	{
		public static String GetCpuID()
		{
			try
			{
				using (var mc = new ManagementClass("Win32_Processor"))
				using (var instances = mc.GetInstances())
				foreach (var mo in instances)
				{
					return mo.Properties["ProcessorId"].Value.ToString();
				}
			}
			catch { }
			throw new Exception("Retrive CPU Id Failed");
		}
	}

}
