/*
 * Entry point that only prints a message naming ProfileUnity.Host, then exits.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.ExceptionServices;

namespace ProfileUnity.AspNet
{
    public class Program
    {
        /// <summary>
        /// Arguments are ignored.
        /// </summary>
        public static void Main(string[] args)
        {
            Console.WriteLine("must be started via ProfileUnity.Host!");
        }
    }
}
