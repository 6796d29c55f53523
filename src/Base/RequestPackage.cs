/*
 * Carries one request's header and untyped body; GetConnectionString fills only Head,
 * deserialising it from the decrypted Request.Head section to read NWCode.
 */
using System;

namespace BelleRia.Base
{
    public class RequestPackage
    {
        private Head head;
        private object data;

        /// <summary>
        /// 包头
        /// </summary>
        public Head Head
        {
            get { return head; }
            set { head = value; }
        }

        /// <summary>
        /// 包体
        /// </summary>
        public Object Data
        {
            get { return data; }
            set { data = value; }
        }

    }
}
