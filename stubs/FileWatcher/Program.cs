// Stand-in for the file-watcher host: lists the watchers found in its folder, shows the selected
// one's settings in a PropertyGrid, and starts and stops it. Arguments Name=Value set settings.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Awoo.FileWatcher.Core;
using log4net.Config;

namespace Awoo.FileWatcher
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            BasicConfigurator.Configure();

            var watchers = new List<FileWatcherBase>();
            var list = new ListBox { Dock = DockStyle.Left, Width = 250 };
            foreach (var file in Directory.GetFiles(FileWatcherManager.StartupPath, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (Exception)
                {
                    continue;
                }

                foreach (var type in types)
                {
                    var attribute = (FileWatcherAttribute)Attribute.GetCustomAttribute(type, typeof(FileWatcherAttribute));
                    if (attribute != null)
                    {
                        watchers.Add((FileWatcherBase)Activator.CreateInstance(type));
                        list.Items.Add(string.Format("{0} - {1}", attribute.Name, attribute.Description));
                    }
                }
            }

            foreach (var arg in args)
            {
                var pair = arg.Split(new[] { '=' }, 2);
                foreach (var watcher in watchers)
                {
                    var property = TypeDescriptor.GetProperties(watcher)[pair[0]];
                    if (property != null)
                    {
                        property.SetValue(watcher, property.Converter.ConvertFromInvariantString(pair[1]));
                    }
                }
            }

            var grid = new PropertyGrid { Dock = DockStyle.Fill };
            var button = new Button { Dock = DockStyle.Bottom, Text = "Start" };
            list.SelectedIndexChanged += (s, e) =>
            {
                grid.SelectedObject = watchers[list.SelectedIndex];
                button.Text = watchers[list.SelectedIndex].IsRunning ? "Stop" : "Start";
            };
            button.Click += (s, e) =>
            {
                var watcher = (FileWatcherBase)grid.SelectedObject;
                if (watcher.IsRunning)
                {
                    watcher.Stop();
                }
                else
                {
                    watcher.Start();
                }

                button.Text = watcher.IsRunning ? "Stop" : "Start";
            };

            var form = new Form { Text = "File Watcher", Width = 800, Height = 600 };
            form.Controls.Add(grid);
            form.Controls.Add(list);
            form.Controls.Add(button);
            form.FormClosing += (s, e) => watchers.FindAll(w => w.IsRunning).ForEach(w => w.Stop());
            if (list.Items.Count > 0)
            {
                list.SelectedIndex = 0;
            }

            Application.Run(form);
        }
    }
}
