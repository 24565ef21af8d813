/*
 * Runs the Android app end to end against a local groupware server and checks the text it prints.
 * Each test starts a server on a free loopback port, points HttpClient's default proxy at it, and
 * creates a temporary data directory. Run starts the app once with a Script that feeds input lines
 * and runs actions between them. It returns the phone's output and the server's request log
 * written together. properties.json persists in the data directory between Runs, so one test can
 * start the app several times, and parallel runs are disabled because these statics are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using PhoneStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives the stand-in phone with the app, as stubs/start does, against the server stand-in.
public class JobTests : IDisposable
{
  /// <summary>
  /// A full login, from the update prompt to the tap; tests slice it, with Login[..4] stopping
  /// before the tap and Login[1..] skipping the update answer.
  /// </summary>
  static readonly string[] Login = { "answer No", "type username kim", "done username", "type password kim1234", "tap btnLogin" };
  /// <summary>
  /// Port 0 lets the system choose a free port, and server.Urls then reports the address actually
  /// bound.
  /// </summary>
  readonly WebApplication server = GroupwareServer.Start(new[] { "--urls", "http://127.0.0.1:0" });
  readonly string data = Directory.CreateTempSubdirectory("phone-").FullName;

  /// <summary>
  /// HttpClient instances created later send their requests through this proxy, so the groupware
  /// addresses the app uses reach this test's server.
  /// </summary>
  public JobTests() => HttpClient.DefaultProxy = new WebProxy(server.Urls.First());

  public void Dispose()
  {
    server.StopAsync().Wait();
    // Recursive delete, since runs write properties.json and a Download folder here.
    Directory.Delete(data, true);
  }

  // One start of the app from the launcher: a new process, so the app's statics begin empty.
  // A script holds input lines, arrays of them, and actions run when they are reached.
  string Run(params object[] script)
  {
    // The app's statics live on in the test process between Runs, so the token is reset to imitate
    // a fresh process.
    SolteTec.App.fcm_token = null;
    var screen = new StringWriter();
    // Server threads and the phone write to this log concurrently, so it is synchronized; the
    // phone gets the same writer, which lets request lines like "-> 200" appear in the screen
    // text.
    GroupwareServer.Log = TextWriter.Synchronized(screen);
    Phone.Run(typeof(SolteTec.Droid.MainActivity).Assembly.Location, data, new Script(script), GroupwareServer.Log);
    return screen.ToString();
  }

  /// <summary>
  /// Flattens the script one level, so Login can be nested among single lines; any item that is
  /// neither a string nor an Action fails the string cast when reached.
  /// </summary>
  class Script : TextReader
  {
    readonly Queue<object> steps;
    public Script(object[] script) => steps = new Queue<object>(script.SelectMany(s => s as string[] ?? new[] { s }));
    public override string ReadLine()
    {
      // Actions at the head run before the next line is handed out, which is after the app has
      // finished the previous line; at the end, null signals end of input.
      while (steps.TryPeek(out var step) && step is Action action)
      {
        steps.Dequeue();
        action();
      }
      return steps.TryDequeue(out var line) ? (string)line : null;
    }
  }

  /// <summary>
  /// Blocks the script until the server has stopped, so the next input line finds it down.
  /// </summary>
  Action StopServer => () => Task.Run(() => server.StopAsync()).Wait();

  string Saved => File.ReadAllText(Path.Combine(data, "properties.json"));

  /// <summary>
  /// Text before the first echoed input line, which is what the start showed; with no input echoed,
  /// IndexOf gives -1 and Substring throws.
  /// </summary>
  static string FirstScreen(string screen) => screen.Substring(0, screen.IndexOf("\n> "));

  static void AssertInOrder(string screen, params string[] parts)
  {
    var at = 0;
    foreach (var part in parts)
    {
      // Each search starts where the previous part began, not after it; for screen "ab" and parts
      // "ab", "b", the second search starts at 0 and finds "b" at 1.
      at = screen.IndexOf(part, at);
      Assert.True(at >= 0, $"not found in order: {part}\n{screen}");
    }
  }

  [Fact]
  public void StartShowsLoginScreenAndTakesBackSavedToken()
  {
    // A token saved by an earlier start must be loaded into the app's static on startup.
    File.WriteAllText(Path.Combine(data, "properties.json"), "{\"TOKEN\":\"tok-saved\"}");
    var screen = FirstScreen(Run("answer No"));
    AssertInOrder(screen, "launcher starts com.soltetec.droid 1.0", "[MainPage]", "username Entry", "password Entry",
      "btnChkBox Button image yes_checked.png", "btnLogin Button \"로그인\"");
    Assert.Equal("tok-saved", SolteTec.App.fcm_token);
  }

  [Fact]
  public void NewerVersionAsksToUpdateAndYesOpensDownloadPage()
  {
    var screen = Run("answer Yes");
    AssertInOrder(screen, "update.jsp?os=android&userId=&device=", "&ver=1.0 -> 200", "새로운 버전:1.1 [Yes] [No]",
      "browser opens http://mgw.groupware.example/ekp/jsp/mobile/goAppDown.jsp");
  }

  [Fact]
  public async Task WithoutServerTheErrorAlertShowsAndTheAppCloses()
  {
    // With the server stopped before start, the startup check fails, the app is killed, and the
    // later input line is never echoed.
    await server.StopAsync();
    var screen = Run("answer OK", "type username kim");
    AssertInOrder(screen, "[alert] Error: 인터넷 연결이 원활하지 않아 동작할 수 없습니다. [OK]", "killed: the app has ended");
    Assert.DoesNotContain("> type username", screen);
  }

  [Fact]
  public void LookupTrimsAndLowersIdFillsPickerAndThePickedCompanyLogsIn()
  {
    // The typed text is " LEE" with a leading space, so the lookup request for "lee" shows both
    // trimming and lowering.
    var screen = Run("answer No", "type username  LEE", "done username", "pick picker_company 1", "type password lee5678", "tap btnLogin");
    AssertInOrder(screen, "additionalCheck&user.userId=lee -> 200", "picker_company Picker [대보건설 공무팀 | 서원골프 운영팀] selected 1",
      "user.cmpId=C312740569&user.lang=ko&user.deptId=D320 -> 302", "[WebPage]");
  }

  [Fact]
  public void LookupWithoutServerAlertsAndLeavesPasswordUsable()
  {
    // The server stops after the version check has succeeded, so only the id lookup fails.
    var screen = Run("answer No", StopServer, "type username kim", "done username", "answer OK");
    AssertInOrder(screen, "> done username", "[alert] Error: 인터넷 연결이 원활하지 않아 동작할 수 없습니다. [OK]", "> answer OK", "  password Entry");
    // Only the part after the last OK is checked, where the password entry must be enabled again.
    Assert.DoesNotContain("password Entry disabled", screen.Substring(screen.LastIndexOf("> answer OK")));
    Assert.DoesNotContain("ended", screen);
  }

  [Fact]
  public void LoginScreenAlerts()
  {
    var screen = Run("answer No",
      "type username ab", "focus password", "answer OK",
      "type username nobody", "done username", "answer OK",
      "type username kim", "type password kim1234", "tap btnLogin", "answer OK",
      "type username kim", "done username", "tap btnLogin", "answer OK",
      "type password wrong", "tap btnLogin", "answer OK",
      "type username lee", "done username", "type password lee5678", "tap btnLogin", "answer OK");
    AssertInOrder(screen, "[alert] 로그인: 계정을 입력해 주십시오.", "> done username",
      "[alert] 로그인: 존재하지 않는 사용자입니다.", "username Entry \"\"",
      "[alert] 로그인: 로그인 정보가 정확하지 않습니다.",
      "[alert] 로그인: 암호를 입력해 주십시오.",
      "[alert] 로그인: 계정과 암호가 맞지 않습니다.",
      "[alert] 로그인: 회사(부서)를 선택해 주십시오.");
    Assert.DoesNotContain("[WebPage]", screen);
  }

  [Fact]
  public void LoginSavesRegistersTokenSetsBadgeAndOpensWebScreen()
  {
    var screen = Run(Login);
    AssertInOrder(screen, "> tap btnLogin", "badge: 4", "mobile.do \"모바일 홈\"");
    Assert.Contains("settoken.jsp?cmd=userid&userId=kim&device=", screen);
    Assert.Contains("loginPass.jsp?cmd=doMobileLogin&user.userId=kim&user.password=kim1234&user.cmpId=C100000001&user.lang=ko&user.deptId=D110 -> 302", screen);
    Assert.Contains("\"USER_ID\":\"kim\",\"CMP_ID\":\"C100000001\",\"PASSWORD\":\"kim1234\",\"DEPT_ID\":\"D110\"", Saved);

    // Without the saved login, the second start shows the login screen instead of logging in by
    // itself.
    File.Delete(Path.Combine(data, "properties.json"));
    // Stopping the server just before the tap makes token registration fail, yet the web screen
    // still opens after the alert.
    var down = Run(Login[..4], StopServer, "tap btnLogin", "answer OK");
    AssertInOrder(down, "> tap btnLogin", "[alert] alert: not connect server [OK]", "> answer OK", "[WebPage]");
    Assert.DoesNotContain("ended", down);
  }

  [Fact]
  public void AutoLoginToggleDecidesWhetherTheNextStartOpensTheWebScreen()
  {
    // One tap turns auto login off, and the saved properties then hold no password.
    Assert.Contains("btnChkBox Button image no_checked.png", Run("answer No", "tap btnChkBox", Login[1..]));
    Assert.DoesNotContain("PASSWORD", Saved);
    // Two taps restore auto login; the first screen of that start must still be the login screen
    // because nothing was saved with auto login on.
    var second = Run("answer No", "token tok-1", "tap btnChkBox", "tap btnChkBox", Login[1..]);
    Assert.DoesNotContain("[WebPage]", FirstScreen(second));
    Assert.Contains("\"TOKEN\":\"tok-1\"", Saved);
    // A third start logs in from the saved credentials and registers the saved token.
    var third = FirstScreen(Run("answer No"));
    AssertInOrder(third, "&token=tok-1 -> 200", "user.userId=kim&user.password=kim1234", "[WebPage]", "mobile.do \"모바일 홈\"");
  }

  [Fact]
  public void PushShowsNotificationOnTheAppChannelAndSetsBadge()
  {
    // The push input is key=value pairs separated by "|".
    var screen = Run("answer No", "push title=결재 요청|body=지출결의서가 도착했습니다|badgeCnt=3");
    AssertInOrder(screen, "notification 0 [SolteTec_CHANNEL] 결재 요청: 지출결의서가 도착했습니다 (number 3, sound content://settings/system/notification_sound, opens MainActivity)",
      "badge: 3");
  }

  [Fact]
  public void RefreshedTokenSurvivesRestartAndIsTheOneLoginRegisters()
  {
    // A refreshed token is saved and used by the next start's registration.
    Run("answer No", "token tok-9");
    Assert.Contains("\"TOKEN\":\"tok-9\"", Saved);
    Assert.Contains("&token=tok-9 -> 200", Run(Login));
  }

  [Fact]
  public void ToolbarOpensEachSectionAndHomeRefreshesBadge()
  {
    var screen = Run(Login, "tap btn_note", "tap btn_Appr", "tap btn_Org", "tap btn_Mail", "tap btn_back", "tap btn_Home");
    AssertInOrder(screen, "> tap btn_note", "moNote.do?cmd=list&noteReq.boxType=I \"업무연락\"",
      "> tap btn_Appr", "app.do?cmd=appMain \"전자결재\"",
      "> tap btn_Org", "moDept.do?cmd=getDeptUserTreeOne&menu=A4900&from=organization&serviceType=note&tab=To&node=ROOT \"조직도\"",
      "> tap btn_Mail", "http://webmail.groupware.example/interface/interface.php?url=INBOX&userid=a2lt&domain=", "\"받은편지함\"",
      "> tap btn_back", "node=ROOT \"조직도\"",
      "> tap btn_Home", "badge: 4", "mobile.do \"모바일 홈\"");
  }

  [Fact]
  public void MoreOpensNoticeSettingsAndLogoutClearsLoginAndShowsLoginScreen()
  {
    var screen = Run(Login, "tap btn_More", "answer 알림설정", "tap btn_More", "answer 로그아웃", "answer Yes");
    AssertInOrder(screen, "[sheet] 더보기...: [알림설정] [로그아웃] [닫기]", "setnotice.jsp?userId=kim \"알림설정: 푸시 알림 켜짐\"",
      "[alert] 로그인: 로그아웃을 하시겠습니까? [Yes] [No]", "> answer Yes", "badge: none", "[MainPage]");
    Assert.Contains("settoken.jsp?cmd=out&userId=kim&device=", screen);
    Assert.Contains("\"USER_ID\":null,\"CMP_ID\":null,\"PASSWORD\":null,\"DEPT_ID\":null", Saved);
  }

  [Fact]
  public void EachAttachmentKindDownloadsWithTheWebViewCookie()
  {
    // "link n" follows the page's nth link, counted from 1; each pair opens a section's item and
    // then its attachment.
    var screen = Run(Login, "link 1", "link 1", "tap btn_Home", "link 2", "link 1", "tap btn_Home", "link 3", "link 1", "tap btn_Mail", "link 1");
    foreach (var kind in new[] { "note", "app", "board" })
      Assert.Contains("getfilename.jsp?cmd=" + kind, screen);
    AssertInOrder(screen, "permission Storage: allowed", "toast: 다운로드가 시작되었습니다.", "download complete (Download/회의자료.pdf)");
    Assert.Equal("weekly sales meeting", File.ReadAllText(Path.Combine(data, "Download", "회의자료.pdf")));
    Assert.Equal("receipt scan", File.ReadAllText(Path.Combine(data, "Download", "영수증.jpg")));
    Assert.Equal("company notice", File.ReadAllText(Path.Combine(data, "Download", "공지사항.hwp")));
    Assert.Equal("quotation march", File.ReadAllText(Path.Combine(data, "Download", "견적서 3월.xlsx")));

    // The server stops between two link follows, so only the second download fails, and the app
    // stays alive.
    var down = Run("answer No", "link 1", StopServer, "link 1", "answer OK", "tap btn_Home");
    AssertInOrder(down, "[alert] Error: 인터넷 연결이 원활하지 않아 동작할 수 없습니다. [OK]", "> tap btn_Home", "[WebPage]");
    Assert.DoesNotContain("ended", down);
  }

  [Fact]
  public void PmisAndFieldLinksOpenInBrowserAndTelOffersCallOrSms()
  {
    var screen = Run(Login, "link 5", "link 6", "tap btn_Org", "link 1", "answer 전화걸기", "link 2", "answer 문자보내기");
    var loginPass = "browser opens http://mgw.groupware.example/ekp/jsp/mobile/loginPass.jsp?cmd=doMobileLogin&user.userId=kim&user.password=kim1234&user.cmpId=C100000001&user.lang=ko&user.deptId=D110&url=";
    AssertInOrder(screen, loginPass + "mgw.groupware.example%2Fekp%2Fjsp%2Fdaeboc%2Fpmis%2Fmain.jsp%3Fmenu%3D1",
      loginPass + "mgw.groupware.example%2Fekp%2Fjsp%2Fmobile%2FfldDsc%2Flist.jsp",
      "[sheet] tel:010-1234-5678: [전화걸기] [문자보내기] [닫기]", "dialer opens tel:010-1234-5678", "messages opens sms:010-8765-4321");
    // These pages are handed to the browser only, so the server never logs a request for them.
    Assert.DoesNotContain("pmis/main.jsp?menu=1 -> ", screen);
    Assert.DoesNotContain("fldDsc/list.jsp -> ", screen);
  }

  [Fact]
  public void PageThatSendsToMobileLoginLogsInAgain()
  {
    // The cast is needed because a method group cannot go into an object array without a delegate
    // type; clearing sessions makes the next page redirect to mobile login.
    var screen = Run(Login, (Action)GroupwareServer.Sessions.Clear, "tap btn_note");
    AssertInOrder(screen, "> tap btn_note", "moNote.do?cmd=list&noteReq.boxType=I -> 302", "loginPass.jsp?cmd=doMobileLogin&user.userId=kim", "mobile.do -> 200", "\"모바일 홈\"");
  }

  [Fact]
  public void BackKeyGoesBackAndLeavesTheAppOnTheHomePage()
  {
    var screen = Run(Login, "link 1", "back", "back", "tap btn_note");
    // The first back returns to the home page, and back on the home page ends the app, so later
    // input is never read.
    AssertInOrder(screen, "> link 1", "\"업무연락\"", "> back", "mobile.do \"모바일 홈\"", "> back", "(activity finished: the app has ended)");
    Assert.DoesNotContain("> tap btn_note", screen);
  }
}
