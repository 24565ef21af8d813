// Stand-in for Xamarin.Forms.Platform.Android: what Forms.Init and FormsAppCompatActivity do on a
// phone, on top of the real Xamarin.Forms core.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PhoneStub;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
  public static class Forms
  {
    public static void Init(Android.Content.Context activity, Android.OS.Bundle bundle)
    {
      Device.PlatformServices = new PlatformServices();
      DependencyService.Register<ISystemResourcesProvider, PlatformServices>();
      DependencyService.Register<IDeserializer, PlatformServices>();
    }
  }

  class PlatformServices : IPlatformServices, ISystemResourcesProvider, IDeserializer
  {
    public bool IsInvokeRequired => Thread.CurrentThread != Phone.MainThread;
    public void BeginInvokeOnMainThread(Action action) => Phone.Looper.Post(_ => action(), null);
    public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
    public void OpenUriAction(Uri uri) => Phone.Open(uri);
    public string RuntimePlatform => Device.Android;
    public void QuitApplication() => Phone.End("quit");
    public OSAppTheme RequestedTheme => OSAppTheme.Light;
    public Color GetNamedColor(string name) => Color.Default;
    /// <summary>
    /// Sizes are fixed here: every named size is 14, and every native view measures 100 by 40.
    /// </summary>
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
    public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
    public Ticker CreateTicker() => throw new NotSupportedException();
    public string GetHash(string input) => throw new NotSupportedException();
    public string GetMD5Hash(string input) => throw new NotSupportedException();
    public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
    public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
    /// <summary>
    /// Device.StartTimer throws in this stub, unlike Xamarin.Forms on Android, which runs the
    /// callback on the main thread.
    /// </summary>
    public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();

    public IResourceDictionary GetSystemResources() => new ResourceDictionary();

    // Application.Properties, kept in the phone's storage.
    static string PropertiesFile => Path.Combine(Phone.DataDir, "properties.json");
    public Task<IDictionary<string, object>> DeserializePropertiesAsync() => Task.FromResult<IDictionary<string, object>>(
      File.Exists(PropertiesFile) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(PropertiesFile)) : null);
    public Task SerializePropertiesAsync(IDictionary<string, object> properties)
    {
      File.WriteAllText(PropertiesFile, JsonConvert.SerializeObject(properties));
      return Task.CompletedTask;
    }
  }
}

namespace Xamarin.Forms.Platform.Android
{
  public class FormsAppCompatActivity : global::Android.App.Activity
  {
    public static int TabLayoutResource { get; set; }
    public static int ToolbarResource { get; set; }

    /// <summary>
    /// Only the two layout ids are checked to exist; nothing is inflated or drawn.
    /// </summary>
    protected override void OnCreate(global::Android.OS.Bundle savedInstanceState)
    {
      Phone.Res(TabLayoutResource);
      Phone.Res(ToolbarResource);
    }

    protected void LoadApplication(Application application)
    {
      Phone.App = application;
    }
  }
}
