/*
 * Small helpers shared by the core library. GenerateRandomString is called from timer threads, so
 * the shared generator is used under a lock.
 */
using System;
using System.Text;

namespace Pelbedex.TM1
{
    public static class CoreHelper
    {
        private const string RandomChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        private static readonly Random _random = new Random();

        public static string GenerateRandomString(int length)
        {
            var builder = new StringBuilder(length);
            lock (_random)
            {
                for (var i = 0; i < length; i++)
                {
                    builder.Append(RandomChars[_random.Next(RandomChars.Length)]);
                }
            }
            return builder.ToString();
        }
    }
}
