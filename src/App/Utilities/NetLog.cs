using System;

namespace App.Utilities
{
    public static class NetLog
    {
        public static int build_number
        {
            get { return (DateTime.Now - new DateTime(2010, 7, 22)).Days; }
        }

        public static int revision_number
        {
            get { return (DateTime.Now.Hour * 24 * 60) + (DateTime.Now.Minute); }
        }
        
        public const int netlog_server_port_start = 7710;
        public const int netlog_server_port_count = 20;

        public const int netlog_client_port_start = 7730;
        public const int netlog_client_port_count = 30;
        
        public static void enable_server_netlog()
        {
        }

        public static void enable_client_netlog()
        {
        }
    }
}
