/*
 * Holds per-device settings stored as JSON in device.cfg under local application data, where only
 * fields marked JsonProperty are written. LoadFromFile returns a default object when the file is
 * missing or empty, ignores unknown JSON members, and sets an empty gpsSource to
 * GpsController.NONE. SaveToFile serializes the whole object back, replacing the file.
 */
using System;
using System.IO;
using Newtonsoft.Json;


namespace NorvoRo
{
	[JsonObject(MemberSerialization.OptIn)]
	public class DeviceSettings
	{

		[JsonProperty]
		public int mid;


		[JsonProperty]
		public string user;	// Unique user ID on system

		[JsonProperty]
		public string pwd;

		[JsonProperty]
		public int did;	// Unique phone ID within an organization. e.g btween 1 and 10.	



		[JsonProperty]
		public string gpsSource;		// bluetooth, USB or GPS or something.....


		[JsonProperty]
		public string  radioDetectionSource;

		public DeviceSettings()
		{

		}

		public static DeviceSettings LoadFromFile()
		{
			string json = GetConfigPath();
			if (!File.Exists(json))
				return new DeviceSettings();

			DeviceSettings si;
			string data = File.ReadAllText(json);
			if ((data == null) || (data.Length == 0))
				return new DeviceSettings();

			JsonSerializerSettings settings = new JsonSerializerSettings();
			settings.MissingMemberHandling = MissingMemberHandling.Ignore;
			// Fields absent from the JSON keep their default values.
			si = (DeviceSettings)JsonConvert.DeserializeObject(data,typeof(DeviceSettings),settings);
			if (String.IsNullOrEmpty (si.gpsSource))
			{
				si.gpsSource = GpsController.NONE;
			}
			return si;
		}
			
		public void SaveToFile()
		{
			string data = JsonConvert.SerializeObject(this);
			File.WriteAllText(GetConfigPath(),data);
		}



		public static string GetConfigPath()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "device.cfg");
		}


	}
}
