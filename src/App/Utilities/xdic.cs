/*
 * String-keyed dictionaries whose indexer returns a default instead of throwing for a missing key:
 * an empty string for xdic and a new T for xdic<T>.
 */
using System;
using System.Collections.Generic;

namespace App.Utilities
{
    public class xdic : Dictionary<string, string>
    {
        public xdic()
        {
        }

        public xdic( params string[] args )
        {
            // Arguments alternate key and value, so an odd count throws, and a repeated key keeps
            // its last value.
            if ( args.Length % 2 != 0 ) throw new ArgumentOutOfRangeException();
            for ( int i=0; i<args.Length; i+=2 )
            {
                this[args[i]] = args[i + 1];
            }
        }

        /// <summary>
        /// This indexer hides the base one only through an xdic reference; through a Dictionary
        /// reference, a missing key still throws.
        /// </summary>
        public new string this[string key]
        {
            get
            {
                if (ContainsKey(key)) return base[key];
                else return string.Empty;
            }
            set
            {
                base[key] = value;
            }
        }
    }

    public class xdic<T> : Dictionary<string, T> where T : new()
    {
        public new T this[string key]
        {
            get
            {
                // The new T is returned but not stored.
                if (ContainsKey(key)) return base[key];
                else return new T();
            }
            set
            {
                base[key] = value;
            }
        }
    }
}
