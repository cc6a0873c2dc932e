using Foundation;
using AppKit;

namespace GarsaNo
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		public AppDelegate()
		{
		}
		/// <summary>
		/// Builds the whole main menu in code, so the only command offered is Quit, bound to
		/// Command-Q and named after the running process.
		/// </summary>
		public override void DidFinishLaunching(NSNotification notification)
		{
			var mainMenu = new NSMenu();

			// add the application menu to the main menu
			var appMenuItem = new NSMenuItem();
			mainMenu.AddItem(appMenuItem);

			// now create the application menu items
			var appMenu = new NSMenu();

			var appQuitMenuItem = new NSMenuItem("Quit " + NSProcessInfo.ProcessInfo.ProcessName, "q", (s, o) => NSApplication.SharedApplication.Terminate(mainMenu));

			appMenu.AddItem(appQuitMenuItem);
			appMenuItem.Submenu = appMenu;

			// tell the application about this menu
			NSApplication.SharedApplication.MainMenu = mainMenu;
		}
	}
}
