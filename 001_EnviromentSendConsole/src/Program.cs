/*
 * Gathers operating system, processor, memory and video details through WMI queries, adds the game
 * name and version from the command line plus the user and machine names, prints each pair and
 * posts them all as form fields to a web endpoint. The Get methods fill shared static fields, so
 * they must run before the dictionary is built. A field that no query sets is added with a null
 * value.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net;

namespace EnviromentSendConsole
{
    class Program
    {
        private static string os;
        private static string cpu;
        private static string width;
        private static string height;
        private static string memory;
	private static string use_memory;
	private static string gpu;
	private static string gpu_api;
	private static string fps;
        static void Main(string[] args)
        {
            Console.WriteLine("Enviroment Info Send to Branefen !");
            GetSystem();
            GetCPU();
            GetRes();
            GetVideoDev();


                


            Dictionary<string, string> dic = new Dictionary<string, string>();

	    // Local time, month first, 24-hour clock, such as 03/07/2024 14:05:09.
	    string dt = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
	    string game = args[0];
	    string version = args[1];
            
            dic.Add("Date", dt);
            dic.Add("Game", game);
            dic.Add("Version", version);
            dic.Add("Width", width);
            dic.Add("Height", height);
            dic.Add("UserName", System.Environment.UserName);
            dic.Add("Host", System.Environment.MachineName);
            dic.Add("OS", os);
            dic.Add("CPU", cpu);
            dic.Add("GPU", gpu);
            dic.Add("GPU_API", gpu_api);
            dic.Add("Memory", memory + "MB");
	    dic.Add("Memory_Usage", use_memory + "MB");
            dic.Add("FPS", fps);






                         // Copies the pairs in dictionary enumeration order, which is the order in
                         // which the form fields are added.
                         List<KeyValuePair<string,string>> list = new List<KeyValuePair<string, string>>();

                foreach (KeyValuePair<string, string> pair in dic)
                    {
                Console.WriteLine(pair.Key+"::"+pair.Value);

                    list.Add(pair);
                }

                try{
                        Sets(list);
                    }
                    catch(Exception ex){
                        Console.WriteLine(ex);
                   }
            finally{
				// Exits with code 0 whether the upload succeeded or its exception was printed.
				Environment.Exit(0);
                    }
        }
        
        static void Sets(List<KeyValuePair<string, string>> pairs)
        {
                using (var client = new WebClient())
                {
                    var uri = "https://www.branefen.example/eyemot/";
                    // The UPLOAD_URL environment variable, when present, replaces the built-in
                    // endpoint.
                    uri = Environment.GetEnvironmentVariable("UPLOAD_URL") ?? uri;

                    var postData = new System.Collections.Specialized.NameValueCollection();

                    foreach (KeyValuePair<string, string> pair in pairs)
                    {
                        postData.Add(pair.Key, pair.Value);
                    }
		    
                    // Sends a POST with the fields form-urlencoded, and any network or HTTP error
                    // surfaces as an exception caught in Main.
                    client.UploadValues(uri, postData);
                }
        }

        static void GetSystem()
        {
		ManagementClass mc = new ManagementClass("Win32_OperatingSystem");
		foreach (ManagementObject mo in mc.GetInstances())
 		{
			os = mo["Caption"].ToString();
			// WMI reports this size in kilobytes, so integer division gives truncated megabytes:
			// 16686028 KB becomes 16295.
			memory = (Convert.ToInt32(mo["TotalVisibleMemorySize"])/1024 ).ToString();
			// Used memory is total minus free, each truncated to megabytes separately; 16295 minus
			// 8000 free gives 8295.
			use_memory = (Convert.ToInt32(mo["TotalVisibleMemorySize"])/1024 - Convert.ToInt32(mo["FreePhysicalMemory"])/1024).ToString();
  		}  
        }

        static void GetCPU()
        {
		ManagementClass mc = new ManagementClass("Win32_Processor");
		foreach (ManagementObject mo in mc.GetInstances())
 		{
			// With several processor instances, only the last one's name is kept.
			cpu =  mo["Name"].ToString();
  		}  
        }

        static void GetRes()
        {
		ManagementClass mc = new ManagementClass("Win32_DesktopMonitor");
		foreach (ManagementObject mo in mc.GetInstances())
 		{
  		}  
        }
	
      static void GetVideoDev()
	{
		ManagementClass mc = new ManagementClass("Win32_VideoController");
		foreach (ManagementObject mo in mc.GetInstances())
 		{
			gpu = mo["Caption"].ToString();
			gpu_api = "Unknown";
			// On machines with several video controllers, only the last instance's values are
			// kept; an inactive controller's null values leave the earlier ones in place.
			fps = mo["CurrentRefreshRate"]?.ToString() ?? fps;
			width = mo["CurrentHorizontalResolution"]?.ToString() ?? width;
			height = mo["CurrentVerticalResolution"]?.ToString() ?? height;
  		}  
        
	}

    }
}
