// The stand-in for the phone (stubs/Host): starts the school's API stand-in, then the real App, and reads
// the person's commands, one a line.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var escola = new Api.Escola { Log = Phone.Print }.Start();
            Phone.PendingRequests = () => escola.Pending;
            var phone = new Phone(Path.Combine(AppContext.BaseDirectory, "properties.json"));
            Console.Write(phone.Screen());
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine("> " + line);
                Console.Write(phone.Run(line));
            }
        }
    }
}
