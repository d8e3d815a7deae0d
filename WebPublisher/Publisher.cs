/*
 * Reads startup settings, sets the static security flags that Server uses, then starts the server.
 * Parameters are parsed before project.xml is loaded because wwwpath decides where that file is
 * found.
 */
using DataStorage;
using System.Xml;

namespace WebPublisher
{
    
    public class Publisher
    {
        public static string wwwpath = "www/";
        public static int secenabled = 1;
        public static int sectimeout = 1;
        private int port = 8080;
        public void Init(object Parameters)
        {
            if(Parameters != null)
            {
                int i = 0;
                // The first item sets wwwpath and the second sets port; later items are ignored.
                // For example "site/www/,9090" gives wwwpath "site/www/" and port 9090.
                foreach(string s in Parameters.ToString().Split(','))
                {
                    switch(i)
                    {
                        case 0: wwwpath = s; break;
                        case 1: port = Convert.ToInt32(s); break;
                    }
                    i++;
                }
            }
            XmlDocument? xDoc = new XmlDocument();
            // Removing "www/" turns "site/www/" into "site/project.xml".
            xDoc.Load(wwwpath.Replace("www/","")+"project.xml");
            XmlElement? xRoot = xDoc.DocumentElement;
            if(xRoot != null)
            {
                XmlNode? runtime = xRoot.SelectSingleNode("runtime");
                XmlNode? secnode = runtime?.SelectSingleNode("secenabled");
                // A missing node or the text "0" turns security off; any other value keeps the
                // default 1.
                if(secnode == null || secnode.InnerText == "0")
                    secenabled = 0;
                secnode = runtime?.SelectSingleNode("sectimeout");
                if(secnode != null)
                    sectimeout = Convert.ToInt32(secnode.InnerText);
            }
            // The Server constructor loops forever, so Init does not return.
            _ = new Server(port);
        }
    }
}
