using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using UIAComWrapper;

namespace Plugins.Tests;

[Collection(TestHost.DesktopCollection)]
public sealed class BraveTests : IDisposable
{
    private readonly List<nint> windows = [];

    /// <summary>The windows a test put on the stand-in desktop are taken off after it.</summary>
    public void Dispose() => windows.ForEach(w => AutomationElement.Windows.Remove(w));

    /// <summary>A browser window: its title bar, then Pane levels down to ToolBar, Group and the address Edit.</summary>
    private nint Window(nint handle, int panes, string address, string name = "Docs - Brave", string title = "Docs - Brave")
    {
        // Built from the inside out: the Edit holding the address is the innermost element.
        var element = new AutomationElement(null, ControlType.Edit, address, []);
        element = new AutomationElement(null, ControlType.ToolBar, null, [new AutomationElement(null, ControlType.Group, null, [element])]);
        for (var i = 0; i < panes; i++)
        {
            element = new AutomationElement(null, ControlType.Pane, null, [element]);
        }
        // The window's name and its title bar text are set apart so a test can make them differ.
        AutomationElement.Windows[handle] = new AutomationElement(name, ControlType.Window, null, [new AutomationElement(title, ControlType.TitleBar, null, []), element]);
        windows.Add(handle);
        return handle;
    }

    [Fact]
    public void Url_is_read_from_the_layout_of_the_version()
    {
        var host = TestHost.Load();
        var layout92 = Window(9201, 3, "https://brave.com/download/");
        var layout89 = Window(8901, 2, "web.archive.org/web/2020/https://example.com/");

        // Version 92 reads three Pane levels and 91 two; a window of the other layout gives null,
        // as do version 88 and another process.
        var document = host.Document("brave", "Docs - Brave", 92, hwnd: layout92);
        Assert.Equal(("brave.com", "https://brave.com/download/", "Browser"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        Assert.Equal("http://web.archive.org/web/2020/https://example.com/", host.Document("Brave", "Docs - Brave", 91, hwnd: layout89).DocumentName);
        Assert.Null(host.Document("brave", "Docs - Brave", 89, hwnd: layout92));
        Assert.Null(host.Document("brave", "Docs - Brave", 92, hwnd: layout89));
        Assert.Null(host.Document("brave", "Docs - Brave", 88, hwnd: layout89));
        Assert.Null(host.Document("chrome", "Docs - Brave", 92, hwnd: layout92));
    }

    [Fact]
    public void Status_is_private_when_the_accessible_name_adds_a_number_to_the_title()
    {
        var host = TestHost.Load();
        ApplicationStatus? Status(string process, nint hwnd) => host.GetStatus(new ActiveProcess { ProcessName = process, ProductMajorPart = 120 }, hwnd).Single().Status;

        // A name that adds a number to the title marks a private window; a name equal to the title
        // is Ok, and another process gives no status.
        Assert.Equal(ApplicationStatus.Private, Status("brave", Window(7001, 3, "brave.com", name: "Docs - Brave 2")));
        Assert.Equal(ApplicationStatus.Ok, Status("brave", Window(7002, 3, "brave.com")));
        Assert.Null(Status("firefox", 7002));
    }
}
