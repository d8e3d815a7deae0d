/*
 * Loads project.xml from the folder given as the first argument, or from "project" if none is
 * given, and registers each tag in it in the shared tag buffer. It then starts each configured
 * task. The buffer's Init runs on a background thread, and Main waits until Buffer.XMLPath is set
 * before the first SetTag call. Each task's Init method is invoked by reflection on its own
 * background thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace Runtime
{
    // Запуск проекта: теги из project.xml, затем каждая задача в своем потоке.
    public static class Program
    {
        public static void Main(string[] args)
        {
            string dir = Path.GetFullPath(args.Length > 0 ? args[0] : "project");
            // The working directory is set here so that the relative path "project.xml" resolves
            // inside dir.
            Directory.SetCurrentDirectory(dir);
            XmlDocument project = new XmlDocument();
            project.Load("project.xml");

            DataCollector.Buffer buffer = new DataCollector.Buffer();
            new Thread(() => buffer.Init(dir + Path.DirectorySeparatorChar)) { IsBackground = true }.Start();
            // If the buffer never sets XMLPath, Main waits here forever.
            while (DataCollector.Buffer.XMLPath == null)
                Thread.Sleep(10);

            int err;
            foreach (XmlElement tag in project.SelectNodes("/project/tags/tag"))
            {
                string name = tag.GetAttribute("name"), type = tag.GetAttribute("type");
                // A tag without a value attribute gets int 0, unless its type is "string", in
                // which case it gets an empty string.
                object value = tag.HasAttribute("value") || type == "string" ? tag.GetAttribute("value") : 0;
                buffer.SetTag(out err, name, value, type, 0, Attr(tag, "size", 1), Attr(tag, "retain", 0));
                if (err != 0)
                    Console.WriteLine(name + ": " + err);
                if (tag.HasAttribute("act"))
                {
                    buffer.AddTagAction(out err, tag.GetAttribute("act"), name);
                    if (err != 0)
                        Console.WriteLine(name + ": " + err);
                }
            }

            foreach (XmlElement task in project.SelectNodes("/project/tasks/task"))
            {
                string cls = task.GetAttribute("class");
                // The assembly name is the class name up to its last dot, so "SOAPClient.IO" loads
                // "SOAPClient".
                Type type = Assembly.Load(cls.Substring(0, cls.LastIndexOf('.'))).GetType(cls, true);
                object instance = Activator.CreateInstance(type);
                MethodInfo init = type.GetMethod("Init");
                ParameterInfo[] ps = init.GetParameters();
                object parameters = task.InnerText;
                // When Init's last parameter is an XmlDocument, it receives the whole task
                // element; otherwise it receives the element's inner text.
                if (ps[ps.Length - 1].ParameterType == typeof(XmlDocument))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(task.OuterXml);
                    parameters = doc;
                }
                // With four parameters, the compl, exec and error tag names come before the
                // settings. With two, only the error name does. Any other count passes the
                // settings alone.
                object[] initArgs = ps.Length == 4 ? new object[] { task.GetAttribute("compl"), task.GetAttribute("exec"), task.GetAttribute("error"), parameters }
                    : ps.Length == 2 ? new object[] { task.GetAttribute("error"), parameters } : new object[] { parameters };
                new Thread(() =>
                {
                    // Reflection wraps the exceptions thrown by Init, so the inner message is
                    // printed.
                    try { init.Invoke(instance, initArgs); }
                    catch (Exception e) { Console.WriteLine(cls + ": " + (e.InnerException ?? e).Message); }
                }) { IsBackground = true }.Start();
                Console.WriteLine(cls + " started");
            }
            // Background threads end when Main returns, so Main blocks here.
            Thread.Sleep(Timeout.Infinite);
        }

        static int Attr(XmlElement e, string name, int def)
        {
            // A non-numeric attribute, such as size="x", makes Convert.ToInt32 throw and stops
            // startup.
            return e.HasAttribute(name) ? Convert.ToInt32(e.GetAttribute(name)) : def;
        }
    }
}
