/*
 * Holds string name/value pairs for requests and responses and converts them to and from the
 * protocol's binary form. Each pair is written as a name with write_string_x1 and a value with
 * write_string_x4, and the list ends with an empty name. ustprequest writes Method and Target
 * before the pairs and ustpresponse writes Result before them, so the reading side must use the
 * same type that wrote the data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using fastJSON;

namespace App.Utilities
{
    public class ustpparams
    {
        private IDictionary<string, string> _dic = new Dictionary<string, string>();

        public virtual void Clear()
        {
            this._dic.Clear();
        }

        /// <summary>
        /// A missing name returns an empty string rather than failing; a null name throws at the
        /// Length check.
        /// </summary>
        public virtual string Get(string name)
        {
            if (name.Length > 255) throw new ArgumentOutOfRangeException("name");

            if (this._dic.ContainsKey(name)) return this._dic[name];
            return string.Empty;
        }

        /// <summary>
        /// A missing name parses as an empty string, so int.Parse throws FormatException.
        /// </summary>
        public virtual int GetInt32(string name)
        {
            return int.Parse(this.Get(name));
        }

        public virtual void Set(string name, string value)
        {
            if (name == null) throw new ArgumentNullException("name");
            // Names over 255 characters are rejected here and in Get.
            if (name.Length > 255) throw new ArgumentOutOfRangeException("name");
            if (value == null) throw new ArgumentNullException("value");

            if (this._dic.ContainsKey(name))
            {
                this._dic[name] = value;
            }
            else
            {
                this._dic.Add(name, value);
            }
        }

        public virtual void Set(string name, int value)
        {
            this.Set(name, value.ToString());
        }

        /// <summary>
        /// Clears first, then reads pairs until a name of length zero. A repeated name overwrites
        /// the earlier value through Set.
        /// </summary>
        public virtual void Read(Stream s)
        {
            this.Clear();

            while (true)
            {
                string name = AppHelpers.read_string_x1(s);
                if (name.Length == 0) break;

                string value = AppHelpers.read_string_x4(s);
                this.Set(name, value);
            }
        }

        public virtual void Write(Stream s)
        {
            foreach (var v in this._dic)
            {
                AppHelpers.write_string_x1(s, v.Key);
                AppHelpers.write_string_x4(s, v.Value);
            }

            // Read stops at the first empty name, so a pair stored under an empty name, and every
            // pair after it, is not read back.
            AppHelpers.write_string_x1(s, string.Empty);
        }
    }

    public class ustprequest : ustpparams
    {
        public string Method { get; protected set; }
        public string Target { get; set; }

        public void New(string method)
        {
            this.New(method, string.Empty);
        }

        /// <summary>
        /// method must be 1 to 255 characters and target at most 65535. Starting a new request also
        /// clears the pairs set for the previous one.
        /// </summary>
        public virtual void New(string method, string target)
        {
            if (method == null) throw new ArgumentNullException("method");
            if (method.Length <= 0 || method.Length > 255) throw new ArgumentOutOfRangeException("method");

            if (target == null) throw new ArgumentNullException("target");
            if (target.Length > 65535) throw new ArgumentOutOfRangeException("target");

            this.Method = method;
            this.Target = target;

            this.Clear();
        }

        public override void Read(Stream s)
        {
            this.Method = AppHelpers.read_string_x1(s);
            this.Target = AppHelpers.read_string_x4(s);

            base.Read(s);
        }

        public override void Write(Stream s)
        {
            AppHelpers.write_string_x1(s, this.Method);
            AppHelpers.write_string_x4(s, this.Target);

            base.Write(s);
        }
    }

    public class ustpresponse : ustpparams
    {
        public string Result { get; set; }

        /// <summary>
        /// Result starts as an empty string rather than null, so Write has a string to send on a
        /// fresh response.
        /// </summary>
        public ustpresponse()
        {
            this.Result = string.Empty;
        }

        public override void Read(Stream s)
        {
            this.Result = AppHelpers.read_string_x4(s);
            base.Read(s);
        }

        public override void Write(Stream s)
        {
            AppHelpers.write_string_x4(s, this.Result);
            base.Write(s);
        }
    }
}
