/*
 * Pairs an index with base64-encoded icon and PNG strings, both null until assigned.
 */
using System;

namespace ProfileUnity.Public.Utility
{
    public class IndexIcoPng
    {
        public int Index = 0;
        public string Base64Icon = null;
        public string Base64Png = null;

        public IndexIcoPng()
        {

        }
    }
}
