/*
 * Shows how DMLib's calls join: the avatar name to its cid, the login, then the card calls with
 * the session cookies, the whitelist and the product triggers. Proxy and certificate settings come
 * from the environment.
 */
using System;
using System.Collections.Generic;
using DMLib;

namespace Example
{
    public static class Program
    {
        static readonly string[] Slots = { "name", "url", "picture", "registered", "last login", "interests", "relationship status", "orientation", "looking for", "gender", "age", "tagline", "location", "country", "badge count", "badge level", "online", "availability", "show ap", "show vip", "creator", "cid" };

        public static void Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("Usage: Example <avatar name> <login name> <password> <whitelist URL> <product id>");
                return;
            }
            int cid = AviData.AvatarCID(args[0]);
            Console.WriteLine("cid: " + cid);
            bool loggedIn = login.Login(args[1], args[2]);
            Console.WriteLine("login: " + loggedIn);
            if (loggedIn)
            {
                Console.WriteLine("picture URL: " + AviData.getDP(cid, login.LoginCookie));
                string[] bio = (string[])AviData.getBIO(cid, login.LoginCookie);
                for (int i = 0; i < bio.Length; i++)
                {
                    Console.WriteLine(Slots[i] + ": " + (bio[i] ?? "null"));
                }
            }
            Console.WriteLine("permissions: " + (MafiaWL.GetPermissions(args[3], args[0]) ?? "null"));
            List<string> triggers = ProductData.ProductTriggers(args[4]);
            Console.WriteLine(triggers == null ? "triggers: none found" : "triggers: " + string.Join(", ", triggers));
        }
    }
}
