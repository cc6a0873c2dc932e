// Stand-in for the Xamarin.Mac host (Foundation and AppKit), written for this project from the way
// AppDelegate calls it; it is not the vendor's library. NSApplication.Main plays the host on a
// terminal: it shows the main menu as text, then performs the item whose key equivalent is typed,
// one a line, on standard input.
using System;
using System.Collections.Generic;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public class NSObject { }

    public class NSNotification : NSObject { }

    public class NSProcessInfo : NSObject
    {
        public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();
        /// <summary>The running program's name, without its extension.</summary>
        public string ProcessName => System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? AppDomain.CurrentDomain.FriendlyName);
    }
}

namespace AppKit
{
    using Foundation;

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification) { }
    }

    public class NSMenu : NSObject
    {
        public List<NSMenuItem> Items { get; } = new List<NSMenuItem>();
        public void AddItem(NSMenuItem newItem) => Items.Add(newItem);
    }

    public class NSMenuItem : NSObject
    {
        private readonly EventHandler handler;

        public NSMenuItem() : this(string.Empty, string.Empty, null) { }

        public NSMenuItem(string title, string charCode, EventHandler handler)
        {
            Title = title;
            KeyEquivalent = charCode;
            this.handler = handler;
        }

        public string Title { get; set; }
        public string KeyEquivalent { get; set; }
        public NSMenu Submenu { get; set; }

        internal void Activate() => handler?.Invoke(this, EventArgs.Empty);
    }

    public class NSApplication : NSObject
    {
        public static NSApplication SharedApplication { get; private set; }
        public NSApplicationDelegate Delegate { get; set; }
        public NSMenu MainMenu { get; set; }

        public static void Init() => SharedApplication = SharedApplication ?? new NSApplication();

        /// <summary>Runs until Terminate or the end of standard input.</summary>
        public static void Main(string[] args)
        {
            var application = SharedApplication;
            application.Delegate?.DidFinishLaunching(new NSNotification());
            var items = new List<NSMenuItem>();
            Collect(application.MainMenu, items, 0);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var item = items.Find(i => i.KeyEquivalent.Length > 0 && i.KeyEquivalent == line.Trim());
                item?.Activate();
            }
            application.Terminate(application);
        }

        private static void Collect(NSMenu menu, List<NSMenuItem> items, int depth)
        {
            if (menu == null)
                return;
            foreach (var item in menu.Items)
            {
                Console.WriteLine(new string(' ', depth * 2) + item.Title + (item.KeyEquivalent.Length > 0 ? "\t(key " + item.KeyEquivalent + ")" : string.Empty));
                items.Add(item);
                Collect(item.Submenu, items, depth + 1);
            }
        }

        public void Terminate(NSObject sender) => Environment.Exit(0);
    }
}
