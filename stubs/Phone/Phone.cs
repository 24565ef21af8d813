// The stand-in phone: loads the app, reads its manifest, starts its launcher activity on one main
// looper thread and prints its screen; each input line is a touch of the phone's user or a Firebase
// event (see README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneStub
{
  public static class Phone
  {
    public static string DataDir, Package, VersionName;
    public static List<string> Permissions;
    public static Looper Looper;
    public static Thread MainThread;
    public static Xamarin.Forms.Application App;
    public static CookieContainer Cookies;
    public static HttpClient Http;
    static TextWriter output;
    static Assembly app;
    static bool ended;
    static readonly object screen = new object();
    static Queue<object> dialogs;
    static Dictionary<WebView, WebViewer> webViews;
    static Entry focused;

    public static void Main(string[] args) => Run(args[0], args.Length > 1 ? args[1] : "phone-data", Console.In, Console.Out);

    public static void Run(string appPath, string dataDir, TextReader input, TextWriter screenOut)
    {
      output = screenOut;
      DataDir = Path.GetFullPath(dataDir);
      Directory.CreateDirectory(DataDir);
      app = Assembly.LoadFrom(Path.GetFullPath(appPath));
      var manifest = XDocument.Load(Path.Combine(Path.GetDirectoryName(app.Location), "AndroidManifest.xml")).Root;
      XNamespace android = "http://schemas.android.com/apk/res/android";
      Package = (string)manifest.Attribute("package");
      VersionName = (string)manifest.Attribute(android + "versionName");
      Permissions = manifest.Elements("uses-permission").Select(e => (string)e.Attribute(android + "name")).ToList();
      Looper = new Looper();
      MainThread = Thread.CurrentThread;
      SynchronizationContext.SetSynchronizationContext(Looper);
      Cookies = new CookieContainer();
      Http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false });
      ended = false;
      App = null;
      dialogs = new Queue<object>();
      webViews = new Dictionary<WebView, WebViewer>();
      NotificationManager.Channels.Clear();
      Firebase.Iid.FirebaseInstanceId.Instance.Token = null;
      MessagingCenter.Subscribe<Page, AlertArguments>(screen, Page.AlertSignalName, (page, alert) => ShowDialog(alert));
      MessagingCenter.Subscribe<Page, ActionSheetArguments>(screen, Page.ActionSheetSignalName, (page, sheet) => ShowDialog(sheet));
      try
      {
        var launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        var attribute = launcher.GetCustomAttribute<ActivityAttribute>();
        Print($"launcher starts {Package} {VersionName}: {attribute.Label}");
        Res(attribute.Icon);
        Res(attribute.Theme);
        var activity = (Activity)Activator.CreateInstance(launcher);
        Looper.Post(_ => activity.PerformCreate(), null);
        Settle();
        string line;
        while (!ended && (line = input.ReadLine()) != null)
        {
          Print("> " + line);
          Looper.Post(_ => Input(line.Trim()), null);
          Settle();
        }
      }
      finally
      {
        MessagingCenter.Unsubscribe<Page, AlertArguments>(screen, Page.AlertSignalName);
        MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(screen, Page.ActionSheetSignalName);
        SynchronizationContext.SetSynchronizationContext(null);
        Http.Dispose();
      }
    }

    static void Settle()
    {
      Looper.RunUntilIdle();
      if (ended || App == null)
        return;
      var page = TopPage;
      Print($"[{page.GetType().Name}]");
      foreach (var view in Tree(page).OfType<View>().Where(v => v.StyleId != null))
      {
        var line = $"  {view.StyleId} {view.GetType().Name}{(view.IsVisible ? "" : " hidden")}{(view.IsEnabled ? "" : " disabled")}";
        line += view switch
        {
          Entry e => $" \"{(e.IsPassword ? new string('*', e.Text?.Length ?? 0) : e.Text)}\"",
          Button b => b.ImageSource is FileImageSource f ? " image " + f.File : $" \"{b.Text}\"",
          Picker p => $" [{string.Join(" | ", p.Items)}] selected {p.SelectedIndex}",
          WebView w => webViews[w].ToString(),
          _ => ""
        };
        Print(line);
      }
    }

    static Page TopPage => App.NavigationProxy.ModalStack.LastOrDefault() ?? App.MainPage;

    static IEnumerable<Element> Tree(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Tree));

    // After each piece of work: the pages on screen are platform-enabled and their web views load.
    internal static void Refresh()
    {
      if (App == null)
        return;
      foreach (var page in new[] { App.MainPage }.Concat(App.NavigationProxy.ModalStack))
      {
        page.IsPlatformEnabled = true;
        foreach (var view in Tree(page).OfType<WebView>().Where(w => !webViews.ContainsKey(w)).ToList())
          webViews[view] = new WebViewer(view);
      }
    }

    static void Input(string line)
    {
      var words = line.Split(' ', 3);
      var page = TopPage;
      if (OpenDialogs > 0 && "type done focus tap pick link".Split(' ').Contains(words[0]))
        throw new InputError("a dialog is open");
      T View<T>() where T : Element => page.FindByName<Element>(words[1]) as T ?? throw new InputError("no such view: " + words[1]);
      switch (words[0])
      {
        case "type": View<Entry>().Text = words.Length > 2 ? words[2] : ""; break;
        case "done": View<Entry>().SendCompleted(); break;
        case "focus":
          focused?.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
          focused = View<Entry>();
          focused.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
          break;
        case "tap": View<Button>().SendClicked(); break;
        case "pick": View<Picker>().SelectedIndex = int.Parse(words[2]); break;
        case "link": webViews[Tree(page).OfType<WebView>().First()].Follow(words[1]); break;
        case "back":
          if (!page.SendBackButtonPressed())
            Finish();
          break;
        case "answer": Answer(line.Substring(7)); break;
        case "token":
          Firebase.Iid.FirebaseInstanceId.Instance.Token = words[1];
          StartService<Firebase.Iid.FirebaseInstanceIdService>("com.google.firebase.INSTANCE_ID_EVENT").OnTokenRefresh();
          break;
        case "push":
          var data = line.Substring(5).Split('|').Select(kv => kv.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);
          StartService<Firebase.Messaging.FirebaseMessagingService>("com.google.firebase.MESSAGING_EVENT")
            .OnMessageReceived(new Firebase.Messaging.RemoteMessage { From = "fcm", Data = data });
          break;
        case "quit": End("quit"); break;
        default: throw new InputError("unknown input: " + line);
      }
    }

    static T StartService<T>(string action) => (T)Activator.CreateInstance(app.GetTypes()
      .First(t => t.GetCustomAttribute<IntentFilterAttribute>()?.Actions.Contains(action) == true));

    static void ShowDialog(object dialog)
    {
      dialogs.Enqueue(dialog);
      if (dialogs.Count == 1)
        PrintDialog();
    }

    static void PrintDialog()
    {
      if (dialogs.Peek() is AlertArguments a)
        Print($"[alert] {a.Title}: {a.Message.Replace("\n", " / ")} {(a.Accept == null ? "" : $"[{a.Accept}] ")}[{a.Cancel}]");
      else if (dialogs.Peek() is ActionSheetArguments s)
        Print($"[sheet] {s.Title}: {string.Concat(s.Buttons.Append(s.Destruction).Append(s.Cancel).Where(b => b != null).Select(b => $"[{b}] "))}");
    }

    internal static int OpenDialogs => dialogs.Count;

    static void Answer(string button)
    {
      if (OpenDialogs == 0)
        throw new InputError("no dialog is open");
      var dialog = dialogs.Peek();
      if (dialog is AlertArguments a && (button == a.Accept || button == a.Cancel))
        a.SetResult(button == a.Accept);
      else if (dialog is ActionSheetArguments s && (s.Buttons.Contains(button) || button == s.Cancel || button == s.Destruction))
        s.SetResult(button);
      else
        throw new InputError("the dialog has no button " + button);
      dialogs.Dequeue();
      if (OpenDialogs > 0)
        PrintDialog();
    }

    // Finds a resource id in the app's Resource class; its file must be under Resources/.
    public static string Res(int id)
    {
      // An unknown id throws a plain Exception that names Resources$NotFoundException only in its
      // message, unlike Android, which throws that exception type.
      var designer = app.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>();
      var field = app.GetType(designer.FullName).GetNestedTypes().SelectMany(t => t.GetFields())
        .FirstOrDefault(f => f.IsLiteral && (int)f.GetValue(null) == id)
        ?? throw new Exception($"Resources$NotFoundException: Resource ID #0x{id:x}");
      var kind = field.DeclaringType.Name.ToLower();
      return Res($"@{kind}/{(kind == "style" ? field.Name.Replace('_', '.') : field.Name)}");
    }

    static string Res(string reference)
    {
      var kind = reference.Substring(1, reference.IndexOf('/') - 1);
      var name = reference.Substring(kind.Length + 2);
      var dir = Path.Combine(Path.GetDirectoryName(app.Location), "Resources");
      var found = kind == "style"
        ? Directory.GetFiles(Path.Combine(dir, "values")).Any(f => File.ReadAllText(f).Contains($"<style name=\"{name}\""))
        : Directory.GetFiles(Path.Combine(dir, kind)).Any(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
      return found ? reference : throw new Exception("Resources$NotFoundException: " + reference);
    }

    public static void Open(Uri uri) =>
      Print((uri.Scheme == "tel" ? "dialer" : uri.Scheme == "sms" ? "messages" : "browser") + " opens " + uri.OriginalString);

    public static void Print(string line)
    {
      lock (screen)
        output.WriteLine(line);
    }

    public static void Log(string tag, string message) => Console.Error.WriteLine($"D/{tag}: {message}");

    internal static bool Ended => ended;

    public static void End(string why)
    {
      ended = true;
      Print($"({why}: the app has ended)");
    }

    public static void Finish() => End("activity finished");

    internal static void Crash(Exception e)
    {
      Print("FATAL EXCEPTION: main");
      Print($"Process: {Package}, {e.GetType().FullName}: {e.Message}");
      Console.Error.WriteLine(e);
      End("crash");
    }
  }

  class InputError : Exception
  {
    public InputError(string message) : base(message) { }
  }

  // The main thread's message queue. Async void methods count as work under way until they end.
  public class Looper : SynchronizationContext
  {
    readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
    int operations;

    public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));
    public override void OperationStarted() => Interlocked.Increment(ref operations);
    public override void OperationCompleted() => Interlocked.Decrement(ref operations);
    public override SynchronizationContext CreateCopy() => this;

    // Runs posted work until the app is idle: nothing under way but the methods that await an open dialog.
    internal void RunUntilIdle()
    {
      while (!Phone.Ended)
      {
        var idle = operations <= Phone.OpenDialogs;
        // Android reports input that goes unanswered for five seconds as not responding. Here,
        // while work is under way, the looper waits up to 110 seconds (110000 ms) for the next
        // piece before printing that.
        if (!queue.TryTake(out var work, idle ? 0 : 110000))
        {
          if (!idle)
            Phone.Print("(the app is not responding)");
          return;
        }
        try
        {
          work();
        }
        catch (InputError e)
        {
          Phone.Print("? " + e.Message);
        }
        catch (Exception e)
        {
          Phone.Crash(e);
        }
        Phone.Refresh();
      }
    }
  }
}
