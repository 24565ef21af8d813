/*
 * Hosts the groupware mobile site in a WebView and drives it from native code. The constructor
 * builds a login URL from the user's credentials and loads it, and most toolbar buttons then point
 * the browser at a fixed section URL. Navigating inspects each URL the browser reports: attachment
 * links go to the platform IDownloadProcessor, some links are reopened outside the app through the
 * login page, and tel: links open a call-or-text prompt. The credential fields set once in the
 * constructor are reused by every rebuilt login URL, and gbl_strBaseUrl lets the hardware back
 * button detect the home page. Badge counts and sign-out go through DependencyService platform
 * services and Application.Current.Properties.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;

using System.Net.Http;
using System.Net.Http.Headers;

namespace SolteTec
{
    public partial class WebPage : ContentPage
    {
        string gbl_strID;
        /// <summary>
        /// Holds the password already URL-encoded, so every login URL can append it as is without
        /// encoding it again.
        /// </summary>
        string gbl_strPassword;
        string gbl_strCmpId;
        string gbl_strDeptId;
        /// <summary>
        /// Last URL reported by Navigating; OnBackButtonPressed compares it with the home URL.
        /// </summary>
        string gbl_strBaseUrl;

        public WebPage(string strID, string strCmpId, string strPassword, string strDeptId)
        {
            InitializeComponent();

            gbl_strID = strID;
            // Only the password is encoded here; the id, company id and department id are appended
            // to the query string as given.
            gbl_strPassword = WebUtility.UrlEncode(strPassword);
            gbl_strCmpId = strCmpId;
            gbl_strDeptId = strDeptId;

            string strWebUrl = App.baseUrl + "/ekp/jsp/mobile/loginPass.jsp?cmd=doMobileLogin&user.userId=";

            strWebUrl += strID;
            strWebUrl += "&user.password=";
            strWebUrl += gbl_strPassword;
            strWebUrl += "&user.cmpId=";
            strWebUrl += strCmpId;
            strWebUrl += "&user.lang=ko&user.deptId=";
            strWebUrl += strDeptId;

            // The handler is attached before Source is set, so the initial login load also passes
            // through Navigating.
            Browser.Navigating += Navigating;
            Browser.Source = strWebUrl;

            btn_back.Clicked += OnChkBack;
            btn_Home.Clicked += OnChkHome;
            btn_Mail.Clicked += OnChkMail;
            btn_note.Clicked += OnChkNote;
            btn_Appr.Clicked += OnChkAppr;
            btn_Org.Clicked += OnChkOrg;
            btn_More.Clicked += OnMore;
        }

        protected override bool OnBackButtonPressed()
        {
            // This is the same URL that OnChkHome loads, so the back button is only handed to the
            // platform while the browser is on the home page.
            if(gbl_strBaseUrl == App.baseUrl + "/ekp/mobile/mobile.do")
            {
                // Returning false lets the platform perform its default back action.
                return false;
            }
            else
            {
                // On any other page the WebView steps back in its history, and returning true
                // consumes the press.
                Browser.GoBack();

                return true;
            }

            
        }

        /// <summary>
        /// The branches are tested in order and the first match wins, so a URL containing
        /// "fileSeq=" is always treated as an attachment, even if it also matches a later pattern.
        /// </summary>
        void Navigating(object sender, WebNavigatingEventArgs e)
        {
            string strUrl = e.Url;
            gbl_strBaseUrl = strUrl;

            // A match only counts when the text is found after position 0, because IndexOf returns
            // 0 when the URL starts with it.
            if (strUrl.IndexOf("fileSeq=") > 0)
            {
                // Attachment navigation is not cancelled: the download is started alongside the
                // page's own navigation.
                GetAttachFile(strUrl);
            }
            else if (strUrl.IndexOf("download.php?mbox=") > 0)
            {
                GetMailAttachFile(strUrl);
            }
            else if (strUrl.IndexOf("mgw.groupware.example/ekp/jsp/daeboc/pmis/") > 0)
            {
                // Instead of loading this page in the WebView, the app sends it to the system
                // handler through the login page, passing the target as the url parameter.
                string strWebUrl = App.baseUrl + "/ekp/jsp/mobile/loginPass.jsp?cmd=doMobileLogin&user.userId=";

                strWebUrl += gbl_strID;
                strWebUrl += "&user.password=";
                strWebUrl += gbl_strPassword;
                strWebUrl += "&user.cmpId=";
                strWebUrl += gbl_strCmpId;
                strWebUrl += "&user.lang=ko&user.deptId=";
                strWebUrl += gbl_strDeptId;
                strWebUrl += "&url=";

                strUrl = strUrl.Substring(7);
                Device.OpenUri(new Uri(strWebUrl+WebUtility.UrlEncode(strUrl)));

                // Cancelling keeps the WebView on its current page while the external handler
                // opens the link.
                e.Cancel = true;
            }
            else if (strUrl.IndexOf("mgw.groupware.example/ekp/user.do?cmd=mobileLogin") > 0)
            {
                // A redirect to the site's own login page is answered by loading the credential
                // login URL again, which signs the session back in.
                OnChangeWeb();
            }
            else if (strUrl.IndexOf("mgw.groupware.example/ekp/jsp/mobile/fldDsc/") > 0)
            {

                string strWebUrl = App.baseUrl + "/ekp/jsp/mobile/loginPass.jsp?cmd=doMobileLogin&user.userId=";

                strWebUrl += gbl_strID;
                strWebUrl += "&user.password=";
                strWebUrl += gbl_strPassword;
                strWebUrl += "&user.cmpId=";
                strWebUrl += gbl_strCmpId;
                strWebUrl += "&user.lang=ko&user.deptId=";
                strWebUrl += gbl_strDeptId;
                strWebUrl += "&url=";

                strUrl = strUrl.Substring(7);
                Device.OpenUri(new Uri(strWebUrl + WebUtility.UrlEncode(strUrl)));

                e.Cancel = true;
            }
            else if (strUrl.StartsWith("tel:"))
            {
                // OnTelSms is async void, so the navigation is cancelled at once, without waiting
                // for the user to choose an option.
                OnTelSms(strUrl);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Builds the same login URL as the constructor from the stored fields and loads it in the
        /// WebView.
        /// </summary>
        public void OnChangeWeb()
        {
            string strWebUrl = App.baseUrl + "/ekp/jsp/mobile/loginPass.jsp?cmd=doMobileLogin&user.userId=";

            strWebUrl += gbl_strID;
            strWebUrl += "&user.password=";
            strWebUrl += gbl_strPassword;
            strWebUrl += "&user.cmpId=";
            strWebUrl += gbl_strCmpId;
            strWebUrl += "&user.lang=ko&user.deptId=";
            strWebUrl += gbl_strDeptId;

            Browser.Source = strWebUrl;
        }

        private void OnChkBack(object sender, EventArgs e)
        {
            Browser.GoBack();
        }

        private void OnChkHome(object sender, EventArgs e)
        {
            // SetBadge is async void and is not awaited, so the badge refresh runs while the home
            // page loads.
            SetBadge();
            string strWebUrl = App.baseUrl + "/ekp/mobile/mobile.do";

            Browser.Source = strWebUrl;
        }

        private void OnChkMail(object sender, EventArgs e)
        {
            string strCmpDomain;

            // The mail domain parameter is chosen from the company id, and any id not listed here
            // gets the final default value.
            if (gbl_strCmpId == "C669135533")
            {
                strCmpDomain = "ZGJjcy5jby5rcg==";
            }
            else if(gbl_strCmpId == "C312740569")
            {
                strCmpDomain = "c2Vvd29uZ29sZi5jby5rcg==";
            }
            else
            {
                strCmpDomain = "ZGFlYm8yMS5jby5rcg==";
            }
            string strWebUrl = App.baseMailUrl2 + "/interface/interface.php?url=INBOX&userid=";

            // The mail interface takes the user id Base64-encoded from UTF-8 bytes; for example,
            // "abc" is sent as "YWJj".
            string textBase64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(gbl_strID));

            strWebUrl += textBase64;
            strWebUrl += "&domain=";
            strWebUrl += strCmpDomain;

            Browser.Source = strWebUrl;

        }

        private void OnChkNote(object sender, EventArgs e)
        {
            string strWebUrl = App.baseUrl + "/ekp/note/mobile/moNote.do?cmd=list&noteReq.boxType=I";

            Browser.Source = strWebUrl;
        }

        private void OnChkAppr(object sender, EventArgs e)
        {
            string strWebUrl = App.baseUrl + "/ekp/eapp/mobile/app.do?cmd=appMain";

            Browser.Source = strWebUrl;
        }

        private void OnChkOrg(object sender, EventArgs e)
        {
            string strWebUrl = App.baseUrl + "/ekp/organization/moDept.do?cmd=getDeptUserTreeOne&menu=A4900&from=organization&serviceType=note&tab=To&node=ROOT";

            Browser.Source = strWebUrl;
        }

        /// <summary>
        /// Builds the same credential login URL as OnChangeWeb and loads it in the WebView.
        /// </summary>
        private void OnReLogin()
        {
            string strWebUrl = App.baseUrl + "/ekp/jsp/mobile/loginPass.jsp?cmd=doMobileLogin&user.userId=";

            strWebUrl += gbl_strID;
            strWebUrl += "&user.password=";
            strWebUrl += gbl_strPassword;
            strWebUrl += "&user.cmpId=";
            strWebUrl += gbl_strCmpId;
            strWebUrl += "&user.lang=ko&user.deptId=";
            strWebUrl += gbl_strDeptId;

            Browser.Source = strWebUrl;
        }

        private async void OnMore(object sender, EventArgs e)
        {
            string strWebUrl;

            // The action sheet offers two options plus a cancel button. When the sheet is
            // dismissed without a choice, answer is null and nothing happens.
            var answer = await DisplayActionSheet("더보기...", "닫기", null, "알림설정", "로그아웃");
            if (answer != null)
            {
                if (answer.Equals("알림설정"))
                {
                    // Loads the notification settings page for this user id.
                    strWebUrl = App.baseUrl + "/ekp/jsp/mobile/setnotice.jsp?userId=";
                    strWebUrl += gbl_strID;

                    Browser.Source = strWebUrl;
                }
                else if (answer.Equals("로그아웃"))
                {
                    OnChkLoginOut();
                }
                else if (answer.Equals("닫기"))
                {

                }
            }
        }

        private async void OnTelSms(string strUrl)
        {
            // The tel: URL itself is shown as the sheet title, and the user chooses between
            // calling and texting.
            var answer = await DisplayActionSheet(strUrl, "닫기", null, "전화걸기", "문자보내기");

            if (answer != null)
            {
                if (answer.Equals("전화걸기"))
                {
                    Device.OpenUri(new Uri(strUrl));
                }
                else if (answer.Equals("문자보내기"))
                {
                    // Replace changes every "tel" in the string, so "tel:0101234" becomes
                    // "sms:0101234", which the system opens as a text message.
                    strUrl = strUrl.Replace("tel", "sms");
                    Device.OpenUri(new Uri(strUrl));
                }
                else if (answer.Equals("취소"))
                {
                }
            }
        }

        public async void OnChkLoginOut()
        {
            IDeviceInfo device = DependencyService.Get<IDeviceInfo>(DependencyFetchTarget.GlobalInstance);
            // The device id is read before the confirmation prompt because the sign-out URL sent
            // to the server needs it.
            string strDevice = device.GetDeviceId();

            bool answer = await DisplayAlert("로그인", "로그아웃을 하시겠습니까?", "Yes", "No");
            if (answer)
            {
                // The stored credentials are cleared and saved only when a user id is present, so
                // a declined or repeated sign-out leaves the properties untouched.
                if (Application.Current.Properties.ContainsKey("USER_ID") && Application.Current.Properties["USER_ID"] != null)
                {
                    Application.Current.Properties["USER_ID"] = null;
                    Application.Current.Properties["CMP_ID"] = null;
                    Application.Current.Properties["PASSWORD"] = null;
                    Application.Current.Properties["DEPT_ID"] = null;

                    await Application.Current.SavePropertiesAsync();
                }

                string strUrl = App.baseUrl + "/ekp/jsp/mobile/settoken.jsp?cmd=out&userId=";
                strUrl += gbl_strID;
                strUrl += "&device=";
                strUrl += strDevice;

                IBadgeCount badgeCount = DependencyService.Get<IBadgeCount>(DependencyFetchTarget.GlobalInstance);
                // The badge is reset to zero so no count remains on the icon after sign-out.
                badgeCount.SetBadge(0);

                // Loading the sign-out URL tells the server to drop this user's token for this
                // device, before the page leaves.
                Browser.Source = strUrl;
                // The modal page is popped first, and the main page is then replaced, which
                // returns the user to the starting screen.
                await this.Navigation.PopModalAsync();
                Application.Current.MainPage = new MainPage();
            }            
        }

        /// <summary>
        /// Computes the badge as the sum of two server counts: the groupware count and the new-mail
        /// count. The result only reaches the icon if both requests succeed and both replies parse
        /// as integers. For example, replies of "3" and " 2\n" give a badge of 5.
        /// </summary>
        public async void SetBadge()
        {
            string userdomain;
            using HttpClient hpClient = new HttpClient();

            string strUserId;
            string strCmpId;
            // Without a saved user id there is nothing to count, so the badge is left as it is.
            if (Application.Current.Properties.ContainsKey("USER_ID") && Application.Current.Properties["USER_ID"] != null)
            {
                strUserId = Application.Current.Properties["USER_ID"].ToString();
                strCmpId = Application.Current.Properties["CMP_ID"].ToString();
            }
            else
            {
                return;
            }

            string strUrl = App.baseUrl + "/ekp/jsp/mobile/badgecount.jsp?cmd=cnt&userId=";
            strUrl += strUserId;

            int badgCnt;
            try
            {
                var result = await hpClient.GetStringAsync(strUrl);
                // Replies are trimmed before Convert.ToInt32, because surrounding whitespace or
                // newlines would otherwise make the parse fail.
                result = result.Trim();

                badgCnt = Convert.ToInt32(result);

                strUrl = App.baseMailUrl1 + "/interface/newmail.php?module=MSG&userid=";

                string textBase64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(strUserId));

                strUrl += textBase64;

                // Uses the same company-id-to-domain choice as OnChkMail, with the same default
                // for unlisted ids.
                if (strCmpId == "C669135533")
                {
                    userdomain = "ZGJjcy5jby5rcg==";
                }
                else if (strCmpId == "C312740569")
                {
                    userdomain = "c2Vvd29uZ29sZi5jby5rcg==";
                }
                else
                {
                    userdomain = "ZGFlYm8yMS5jby5rcg==";
                }

                strUrl += "&domain=";
                strUrl += userdomain;

                result = await hpClient.GetStringAsync(strUrl);
                result = result.Trim();

                badgCnt += Convert.ToInt32(result);
            }
            catch (Exception )
            {
                // Any network or parse failure ends the method silently, and the previous badge
                // value stays.
                return;
            }

            IBadgeCount badgeCount = DependencyService.Get<IBadgeCount>(DependencyFetchTarget.GlobalInstance);
            badgeCount.SetBadge(badgCnt);
        }

        /// <summary>
        /// Expects the URL to contain "&amp;filename=" followed later by "&amp;size=". The text
        /// between them is the file name.
        /// </summary>
        public void GetMailAttachFile(string strUrl)
        {
            int intValue = strUrl.IndexOf("&filename=");
            // Adding 10 skips the ten characters of "&filename=" itself.
            string strResult = strUrl.Substring(intValue + 10);

            intValue = strResult.IndexOf("&size=");

            // For example, "...&filename=a%20b.pdf&size=12" yields "a%20b.pdf", which UrlDecode
            // turns into "a b.pdf".
            strResult = strResult.Substring(0, intValue);

            strResult = WebUtility.UrlDecode(strResult);

            IDownloadProcessor downloadProcessor = DependencyService.Get<IDownloadProcessor>(DependencyFetchTarget.GlobalInstance);
            // The full original URL is passed as the download source, and the decoded name becomes
            // the saved file name.
            downloadProcessor.DownloadFromUrl(strUrl, strResult);
        }

        /// <summary>
        /// Handles three kinds of attachment links. For each, it asks the server for the real file
        /// name by file sequence, then downloads the original URL under that name. A URL containing
        /// "fileSeq=" but none of the three markers is ignored.
        /// </summary>
        public async void GetAttachFile(string strUrl)
        {
            using HttpClient hpClient = new HttpClient();
            IDownloadProcessor downloadProcessor = DependencyService.Get<IDownloadProcessor>(DependencyFetchTarget.GlobalInstance);

            string strFileInfo;
            string strFileSeq;
            string strFileDoc;

            try
            {
                if (strUrl.IndexOf("moNote.do?cmd=downloadFile&") > 0)  // 중요 업무연락 첨부파일
                {
                    int intValue = strUrl.IndexOf("fileSeq=");
                    // Adding 8 skips "fileSeq=", and everything after it up to the end of the URL
                    // becomes the sequence: "...&fileSeq=42" gives "42".
                    strFileSeq = strUrl.Substring(intValue + 8);

                    // The cmd value (note, app or board) tells getfilename.jsp which attachment
                    // store to look up.
                    strFileDoc = App.baseUrl + "/ekp/jsp/mobile/getfilename.jsp?cmd=note&fileseq=";
                    strFileDoc += strFileSeq;

                    strFileInfo = await hpClient.GetStringAsync(strFileDoc);
                    // The reply is trimmed so that stray whitespace does not end up in the saved
                    // file name.
                    strFileInfo = strFileInfo.Trim();

                    downloadProcessor.DownloadFromUrl(strUrl, strFileInfo);
                }
                else if (strUrl.IndexOf("app.do?cmd=download&") > 0)  // 전자결제 첨부파일
                {
                    int intValue = strUrl.IndexOf("fileSeq=");
                    strFileSeq = strUrl.Substring(intValue + 8);

                    strFileDoc = App.baseUrl + "/ekp/jsp/mobile/getfilename.jsp?cmd=app&fileseq=";
                    strFileDoc += strFileSeq;

                    strFileInfo = await hpClient.GetStringAsync(strFileDoc);
                    strFileInfo = strFileInfo.Trim();

                    downloadProcessor.DownloadFromUrl(strUrl, strFileInfo);
                }
                else if (strUrl.IndexOf("board/updn.do?cmd=download&") > 0)  // 게시판 첨부파일
                {
                    int intValue = strUrl.IndexOf("fileSeq=");
                    strFileSeq = strUrl.Substring(intValue + 8);

                    strFileDoc = App.baseUrl + "/ekp/jsp/mobile/getfilename.jsp?cmd=board&fileseq=";
                    strFileDoc += strFileSeq;

                    strFileInfo = await hpClient.GetStringAsync(strFileDoc);
                    strFileInfo = strFileInfo.Trim();

                    downloadProcessor.DownloadFromUrl(strUrl, strFileInfo);
                }            
            }
            catch (Exception )
            {
                // Any failure in the lookup or the download call is reported to the user with a
                // single connection-error alert.
                await DisplayAlert("Error", "인터넷 연결이 원활하지 않아 동작할 수 없습니다.", "OK");
            }
        }
    }
}
