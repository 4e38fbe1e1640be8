// Stand-in for the user information service, not the real one: serves Iusageservice at VeldaNor's
// App.config address, appends each call's JSON as a line to the file named on its command line and
// answers with the number of lines that file then holds.
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using VeldaNor.UserInformationService;

class UsageService : Iusageservice
{
    static string file;

    static void Main(string[] args)
    {
        file = args[0];
        ServiceHost host = new ServiceHost(typeof(UsageService));
        host.AddServiceEndpoint(typeof(Iusageservice), new BasicHttpBinding(), "http://localhost:8733/usage");
        host.Open();
        Console.WriteLine("Listening");
        Thread.Sleep(Timeout.Infinite);
    }

    static string Save(JSONData data)
    {
        lock (file)
        {
            File.AppendAllText(file, data.json + Environment.NewLine);
            return File.ReadAllLines(file).Length.ToString();
        }
    }

    public string saveAppUserInfo(JSONData data) => Save(data);
    public Task<string> saveAppUserInfoAsync(JSONData data) => Task.FromResult(Save(data));
    public string saveUsageInfo(JSONData data) => Save(data);
    public Task<string> saveUsageInfoAsync(JSONData data) => Task.FromResult(Save(data));
}
