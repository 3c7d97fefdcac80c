// Phone stand-in: the program that starts the app and reads touch commands from standard input,
// one a line, printing what each one shows.
using System;

namespace NorvoRo.Phone
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            PhoneHost.Start();
            Console.Write(PhoneHost.Launch());
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                Console.Write(PhoneHost.Do(line));
        }
    }
}
