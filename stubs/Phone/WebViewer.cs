// The phone's web view behind a Forms WebView: loads over HTTP with the phone's cookie store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace PhoneStub
{
  class WebViewer
  {
    readonly IWebViewController view;
    readonly List<string> history = new List<string>();
    List<(string Text, string Href)> links = new List<(string, string)>();
    string url, title;
    int loads;

    public WebViewer(WebView webView)
    {
      view = webView;
      webView.PropertyChanged += (s, e) =>
      {
        if (e.PropertyName == WebView.SourceProperty.PropertyName)
          Load((webView.Source as UrlWebViewSource)?.Url, WebNavigationEvent.NewPage);
      };
      view.GoBackRequested += (s, e) => GoBack();
      if (webView.Source is UrlWebViewSource source)
        Load(source.Url, WebNavigationEvent.NewPage);
    }

    public void Follow(string link) =>
      Load(int.TryParse(link, out var n) ? new Uri(new Uri(url), links[n - 1].Href).ToString() : link, WebNavigationEvent.NewPage);

    void GoBack()
    {
      if (history.Count == 0)
        return;
      var back = history[^1];
      history.RemoveAt(history.Count - 1);
      Load(back, WebNavigationEvent.Back);
    }

    // A newer load replaces one under way; a redirect is a new navigation; what isn't HTML leaves
    // the page as it is.
    async void Load(string address, WebNavigationEvent kind)
    {
      var load = ++loads;
      var source = new UrlWebViewSource { Url = address };
      var navigating = new WebNavigatingEventArgs(kind, source, address);
      view.SendNavigating(navigating);
      if (navigating.Cancel || load != loads || !address.StartsWith("http"))
        return;
      var result = WebNavigationResult.Success;
      try
      {
        using var response = await Phone.Http.GetAsync(address);
        if (load != loads)
          return;
        if (response.Headers.Location != null)
        {
          Load(new Uri(new Uri(address), response.Headers.Location).ToString(), kind);
          return;
        }
        if (response.Content.Headers.ContentType?.MediaType != "text/html")
          return;
        var html = await response.Content.ReadAsStringAsync();
        if (load != loads)
          return;
        if (url != null && kind != WebNavigationEvent.Back)
          history.Add(url);
        // Only the title and the links are read from the HTML with regular expressions; nothing is
        // rendered and no script runs, unlike a real web view, which executes the page's
        // JavaScript.
        title = WebUtility.HtmlDecode(Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline).Groups[1].Value);
        links = Regex.Matches(html, "<a [^>]*href=\"([^\"]*)\"[^>]*>(.*?)</a>", RegexOptions.Singleline)
          .Select(m => (WebUtility.HtmlDecode(m.Groups[2].Value), WebUtility.HtmlDecode(m.Groups[1].Value))).ToList();
      }
      catch (HttpRequestException e)
      {
        if (load != loads)
          return;
        title = "Webpage not available: " + e.Message;
        links.Clear();
        result = WebNavigationResult.Failure;
      }
      url = address;
      view.CanGoBack = history.Count > 0;
      view.SendNavigated(new WebNavigatedEventArgs(kind, source, address, result));
    }

    public override string ToString() =>
      $" {url} \"{title}\"" + string.Concat(links.Select((l, i) => $"\n    [{i + 1}] {l.Text} -> {l.Href}"));
  }
}
