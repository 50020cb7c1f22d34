using System;
using System.Data;
using System.IO;

namespace evteZaData
{
    public static class evteZaData
    {
        /// <summary>
        /// Reads a DataSet from the named XML file, looked up in the current directory, beside the
        /// program, then beside this library. Empty when the file is not found.
        /// </summary>
        public static DataSet LoadData(string fileName)
        {
            var ds = new DataSet();
            foreach (string dir in new[] { Directory.GetCurrentDirectory(), AppDomain.CurrentDomain.BaseDirectory,
                Path.GetDirectoryName(typeof(evteZaData).Assembly.Location) })
            {
                string path = Path.Combine(dir, fileName);
                if (File.Exists(path))
                {
                    ds.ReadXml(path, XmlReadMode.Auto);
                    break;
                }
            }
            return ds;
        }
    }
}

namespace evteZaNemsisData
{
    public static class evteZaNemsisData
    {
        public static DataSet LoadData(string fileName)
        {
            return evteZaData.evteZaData.LoadData(fileName);
        }
    }
}
