using System;
using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolteTec
{
    //사용자 정보 조회 후 저장하는 클래스
    class UserInfo
    {
        /// <summary>
        /// One row of the additionalCheck reply for each company or department of the account.
        /// ParseUserInfo fills every field and throws if a key is missing.
        /// </summary>
        public string DEPT_ID { get; set; }
        public string EMP_NAME { get; set; }
        public string ADDITION_TEXT { get; set; }
        public string USER_ID { get; set; }
        public string EMP_ID { get; set; }
        public string ADDITION_VALUE { get; set; }
        public string DEPT_NAME { get; set; }
        public string PASSWORD { get; set; }
        public string CMP_ID { get; set; }
        public string CMP_NAME { get; set; }
    }
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Rows for gbl_UserName, in server order. Picker items are added in the same order, so a
        /// picker index is also a list index.
        /// </summary>
        List<UserInfo> gbl_UserInfo = new List<UserInfo>();
        /// <summary>
        /// Index into gbl_UserInfo. The picker sets it, or ParseUserInfo sets it to 0 when the
        /// reply has a single row.
        /// </summary>
        int nSelectedUserinfo;
        /// <summary>
        /// 1 while the save-password box is checked, 0 otherwise; the box starts checked.
        /// </summary>
        int gbl_nbtnChkLogin = 1;
        /// <summary>
        /// 1 only when a non-null PASSWORD is stored, which starts the auto login below.
        /// </summary>
        int gbl_nAutoLogin;
        String gbl_UserName;

        public MainPage()
        {
            InitializeComponent();
            // Runs first so that SetServerToken in the auto login sees the stored token.
            GetToken();
            // Not awaited. The version check runs alongside the auto login and closes the app if
            // the server cannot be reached.
            ChkVersion();

            // Only a login with the box checked stores PASSWORD. Logout sets it to null and
            // unchecking the box removes it.
            if ( Application.Current.Properties.ContainsKey("PASSWORD") )
            {
                if ( Application.Current.Properties["PASSWORD"] != null  )
                {
                    gbl_nAutoLogin = 1;
                    gbl_nbtnChkLogin = 1;
                    btnChkBox.ImageSource = "yes_checked.png";
                    SetBadge();
                }
                else
                {
                    picker_company.IsVisible = false;
                }
            }

            // DEPT_ID is written together with PASSWORD, and USER_ID and CMP_ID at every login, so
            // all four are set here. ToString throws if one of them is null.
            if ( gbl_nAutoLogin == 1 )
            {
                picker_company.IsVisible = false;
                SetServerToken();
                SetBadge();

                username.Text = Application.Current.Properties["USER_ID"].ToString();
                password.Text = Application.Current.Properties["PASSWORD"].ToString();
                Navigation.PushModalAsync(new WebPage(Application.Current.Properties["USER_ID"].ToString(), Application.Current.Properties["CMP_ID"].ToString(), Application.Current.Properties["PASSWORD"].ToString(), Application.Current.Properties["DEPT_ID"].ToString() ), false);
            }
            else
            {                
                picker_company.IsVisible = false;
                if (gbl_nbtnChkLogin == 1)
                {
                    gbl_nbtnChkLogin = 1;
                    btnChkBox.ImageSource = "yes_checked.png";
                }
                else
                {
                    gbl_nbtnChkLogin = 0;
                    btnChkBox.ImageSource = "no_checked.png";
                }
            }

            btnLogin.Clicked += UserLogin;         
            btnChkBox.Clicked += OnChkLogin;
            
            // Subscribe to the event handlers
            password.Focused += OnFocusedPassword;

        }
        public void GetToken()
        {
            // A token that is already set is kept; the stored one only fills an empty slot.
            if( App.fcm_token == null )
            {
                if (Application.Current.Properties.ContainsKey("TOKEN") )
                {
                    if (Application.Current.Properties["TOKEN"] != null)
                    {
                        App.fcm_token = Application.Current.Properties["TOKEN"].ToString();
                    }
                }
            }
        }
        public async void ChkVersion()
        {
            using var client = new HttpClient();
            IAppsVersion appsVersion = Xamarin.Forms.DependencyService.Get<IAppsVersion>();
            string strVersion = appsVersion.GetVersion();

            IDeviceInfo myDev = DependencyService.Get<IDeviceInfo>();
            string strMyId = myDev.GetDeviceId();
            string strUserId = null;
            string strNewVersion = null;

            String strUrl = App.baseUrl + "/ekp/jsp/mobile/update.jsp?os=";
            // Platforms other than iOS and Android send the literal os=null.
            switch(Device.RuntimePlatform)
            {
                case "iOS":
                    strUrl += "ios";
                    break;
                case "Android":
                    strUrl += "android";
                    break;
                default:
                    strUrl += "null";
                    break;
            }
            strUrl += "&userId=";
            strUrl += strUserId;
            strUrl += "&device=";
            strUrl += strMyId;
            strUrl += "&ver=";
            strUrl += strVersion;

            try
            {
                strNewVersion = (await client.GetStringAsync(strUrl)).Trim();
            }
            catch (Exception )
            {
                // strNewVersion stays null here, so the check below returns if the app is still
                // running.
                await DisplayAlert("Error", "인터넷 연결이 원활하지 않아 동작할 수 없습니다.", "OK");
                var myAppsClose = DependencyService.Get<ICloseMyApps>();
                myAppsClose.closeApps();
            }

            // Versions compare as strings, not numbers: "1.10" sorts before "1.9" and gives no
            // prompt. An empty reply, or one over 20 characters, counts as no update.
            if (strNewVersion == null || strNewVersion.CompareTo(strVersion) <= 0 || strNewVersion == "" || strNewVersion.Length > 20 )
            {
                return;
            }

            // The alert is raised on the main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (await DisplayAlert("알림", "업데이트를 진행하시겠습니까?\n설치된 버전:" + strVersion + "\n새로운 버전:" + strNewVersion, "Yes", "No" ))
                {
                    await Browser.OpenAsync(App.baseUrl + "/ekp/jsp/mobile/goAppDown.jsp", BrowserLaunchMode.SystemPreferred);
                }
            }); 
        }

        private void OnFocusedPassword(object sender, EventArgs e)
        {
            // Focusing the password box always clears it.
            password.Text = null;
            // Names under 3 characters are refused here but accepted by Entry_Username_Completed.
            if ( username.Text == null || username.Text.Length < 3 )
            {
                DisplayAlert("로그인", "계정을 입력해 주십시오.", "OK");
                return;
            }
            username.Text = username.Text.Trim().ToLower();

            // The lookup runs again only when the name has changed, so focusing the box again
            // sends no request.
            if ( gbl_UserName != username.Text )
            {
                gbl_UserName = username.Text;
                // ParseUserInfo appends, so the old rows and picker items are removed first.
                gbl_UserInfo.Clear();
                this.picker_company.Items.Clear();
                GetCompany(username.Text);
            }            
        }

        public void  UserLogin(Object sender, EventArgs e)
        {            
            string strUserName = username.Text;
            string strPassword = password.Text;

            if ( strUserName == null || strUserName.Length < 1 )
            {
                DisplayAlert("로그인", "계정을 입력해 주십시오.", "OK");
                return;
            }
            if (strPassword == null || strPassword.Length < 1)
            {
                DisplayAlert("로그인", "암호를 입력해 주십시오.", "OK");
                return;
            }
            // The list is empty when the lookup has not finished, has failed or found no user.
            if (gbl_UserInfo.Count < 1)
            {
                DisplayAlert("로그인", "로그인 정보가 정확하지 않습니다.", "OK");
                username.Text = null;
                password.Text = null;
                return;
            }
            if ( gbl_UserInfo.Count > 1 && picker_company.SelectedIndex < 0 )
            {
                DisplayAlert("로그인", "회사(부서)를 선택해 주십시오.", "OK");
                return;
            }

            // Lowercased to match the name the lookup was sent. The password only loses its outer
            // spaces.
            strUserName = strUserName.Trim().ToLower();
            strPassword = strPassword.Trim();
            // The password is checked against the PASSWORD in the lookup reply; this page sends no
            // login request.
            if ( strUserName == gbl_UserInfo[nSelectedUserinfo].USER_ID && strPassword == gbl_UserInfo[nSelectedUserinfo].PASSWORD )
            {
                gbl_UserName = strUserName;

                //로그인 아이디 저장
                Application.Current.Properties["USER_ID"]  = gbl_UserInfo[nSelectedUserinfo].USER_ID;
                Application.Current.Properties["CMP_ID"] = gbl_UserInfo[nSelectedUserinfo].CMP_ID;
                Application.Current.SavePropertiesAsync();

                // PASSWORD and DEPT_ID drive the auto login at the next start, so they are kept
                // only while the box is checked.
                if (gbl_nbtnChkLogin == 1)
                {
                    Application.Current.Properties["PASSWORD"] = gbl_UserInfo[nSelectedUserinfo].PASSWORD;
                    Application.Current.Properties["DEPT_ID"] = gbl_UserInfo[nSelectedUserinfo].DEPT_ID;
                    Application.Current.SavePropertiesAsync();
                }

                // Both methods read USER_ID and CMP_ID from Properties, so they must follow the
                // writes above.
                SetServerToken();
                SetBadge();
                Navigation.PushModalAsync(new WebPage(gbl_UserInfo[nSelectedUserinfo].USER_ID, gbl_UserInfo[nSelectedUserinfo].CMP_ID, gbl_UserInfo[nSelectedUserinfo].PASSWORD, gbl_UserInfo[nSelectedUserinfo].DEPT_ID ), false);
            }
            else
            {
                DisplayAlert("로그인", "계정과 암호가 맞지 않습니다.", "OK");
            }

        }

        private void PickerSelectedChanged(object sender, EventArgs e)
        {
            // A cleared picker reports -1; the previous index is kept in that case.
            if (picker_company.SelectedIndex < 0 )
            {
                return;
            }

            // Valid for gbl_UserInfo because the picker items were added in list order.
            nSelectedUserinfo = picker_company.SelectedIndex;
        }

        private void Entry_Username_Completed(object sender, System.EventArgs e)
        {
            // Null entry text becomes empty and is caught by the check below.
            var text = ((Entry)sender).Text ?? "";
            username.Text = text.Trim().ToLower();

            string strUserName = text.Trim().ToLower();
            if (strUserName == null || strUserName.Length < 1 )
            {
                DisplayAlert("로그인", "계정을 입력해 주십시오.", "OK");
                return;
            }

            if (gbl_UserName != strUserName )
            {                
                gbl_UserName = strUserName;
                gbl_UserInfo.Clear();
                this.picker_company.Items.Clear();
                GetCompany(strUserName);
            }
        }

        void OnChkLogin(object sender, System.EventArgs e)
        {
            if( gbl_nbtnChkLogin == 0 )
            {
                btnChkBox.ImageSource = "yes_checked.png";
                gbl_nbtnChkLogin = 1;
            }
            else
            {
                btnChkBox.ImageSource = "no_checked.png";
                gbl_nbtnChkLogin = 0;
                // This removes PASSWORD only from the properties in memory; storage changes at the
                // next save.
                Application.Current.Properties.Remove("PASSWORD");
            }
        }
        public async void GetCompany(string UserName)
        {
            string UserInfoData = null;
            using var client = new HttpClient();

            // Disabled on every path until the lookup ends, so no password is typed against old
            // rows.
            password.IsEnabled = false;
            String strUrl = App.baseUrl+"/ekp/user.do?cmd=additionalCheck&user.userId=";
            strUrl += UserName;
            try
            {
                UserInfoData = (await client.GetStringAsync(strUrl)).Trim();
            }
            catch (Exception )
            {
                await DisplayAlert("Error", "인터넷 연결이 원활하지 않아 동작할 수 없습니다.", "OK");
                // Cleared so that the next focus or completion tries the same name again.
                gbl_UserName = null;
                password.IsEnabled = true;
                return;
            }

            // An unknown user comes back as a result of ["NONE"]. Any other reply is parsed as
            // rows.
            if (UserInfoData.IndexOf("[\"NONE\"]") > 0)
            {
                await DisplayAlert("로그인", "존재하지 않는 사용자입니다.", "OK");
                username.Text = null;
            }
            else
            {
                ParseUserInfo(UserInfoData );
            }
            password.IsEnabled = true;
        }

        public void ParseUserInfo(string strData)
        {
            // "result" holds an array, which is turned into text and parsed again.
            JObject jsonObj = JObject.Parse(strData);
            string strResult = jsonObj["result"].ToString();

            foreach(JObject o in JArray.Parse(strResult))
            {
                UserInfo userInfo = new UserInfo();
                userInfo.DEPT_ID = o["DEPT_ID"].ToString();
                userInfo.EMP_NAME = o["EMP_NAME"].ToString();
                userInfo.ADDITION_TEXT = o["ADDITION_TEXT"].ToString();
                userInfo.USER_ID = o["USER_ID"].ToString();
                userInfo.EMP_ID = o["EMP_ID"].ToString();
                userInfo.ADDITION_VALUE = o["ADDITION_VALUE"].ToString();
                userInfo.DEPT_NAME = o["DEPT_NAME"].ToString();
                userInfo.PASSWORD = o["PASSWORD"].ToString();
                userInfo.CMP_ID = o["CMP_ID"].ToString();
                userInfo.CMP_NAME = o["CMP_NAME"].ToString();
                gbl_UserInfo.Add(userInfo);
            }

            // A single row needs no choice, so the picker stays hidden and index 0 is used. With
            // no rows the list stays empty and UserLogin refuses the login.
            if (gbl_UserInfo.Count > 1 )
            {
                this.picker_company.IsVisible = true;
                for( int i = 0; i < gbl_UserInfo.Count; i++ )
                {
                    this.picker_company.Items.Add(gbl_UserInfo[i].ADDITION_TEXT);
                }
            }
            else
            {
                nSelectedUserinfo = 0;
                this.picker_company.IsVisible = false;
            }
        }

        public async void SetServerToken()
        {
            IDeviceInfo myDev = Xamarin.Forms.DependencyService.Get<IDeviceInfo>();
            string strMyId = myDev.GetDeviceId();
            string phoneModel = myDev.GetModel();
            IAppsVersion appsVersion = Xamarin.Forms.DependencyService.Get<IAppsVersion>();
            string strVersion = appsVersion.GetVersion();
            using var client = new HttpClient();
            String strCmpDomain = null;

            String strUserId = Application.Current.Properties["USER_ID"].ToString();
            String strCmpId = Application.Current.Properties["CMP_ID"].ToString();

            // USER_ID and CMP_ID must be stored before this runs. A null token adds nothing after
            // "token=".
            String strUrl = App.baseUrl + "/ekp/jsp/mobile/settoken.jsp?cmd=userid&userId=";
            strUrl += strUserId;
            strUrl += "&device=";
            strUrl += strMyId;
            strUrl += "&model=";
            strUrl += phoneModel;
            strUrl += "&ver=";
            strUrl += strVersion;
            strUrl += "&domain=";

            // Same company-to-domain table as SetBadge and WebPage.OnChkMail. The two listed ids
            // each have their own value, and every other id takes the third.
            if (strCmpId == "C669135533")
            {
                strCmpDomain = "ZGJjcy5jby5rcg==";
            }
            else if (strCmpId == "C312740569")
            {
                strCmpDomain = "c2Vvd29uZ29sZi5jby5rcg==";
            }
            else
            {
                strCmpDomain = "ZGFlYm8yMS5jby5rcg==";
            }
            strUrl += strCmpDomain;

            strUrl += "&token=";
            strUrl += App.fcm_token;

            string resultServer;
            try
            {
                var response = await client.GetStringAsync(strUrl);
                // Only the first two characters count. A reply shorter than two characters throws
                // and is treated like a failed request.
                resultServer = response.Trim().Substring(0, 2);
            }
            catch (Exception )
            {
                resultServer = "";
            }
            // Any reply other than "ok" shows an alert; there is no retry.
            if (resultServer.CompareTo("ok") != 0)
            {
                await DisplayAlert("alert", "not connect server", "OK");
            }
        }

        public async void SetBadge()
        {
            using var hpClient = new HttpClient();
            string strCmpDomain = null;

            // The badge is the groupware unread count plus the mail count. Any failure, including
            // a reply that is not a number, returns without changing the badge.
            string strUserId = Application.Current.Properties["USER_ID"].ToString();
            string strCmpId = Application.Current.Properties["CMP_ID"].ToString();

            String strUrl = App.baseUrl + "/ekp/jsp/mobile/badgecount.jsp?cmd=cnt&userId=";
            strUrl += strUserId;
            int badgCnt;
            try
            {
                var response = await hpClient.GetStringAsync(strUrl);
                string strCount = response.Trim();
                badgCnt = Convert.ToInt32(strCount);

                strUrl = App.baseMailUrl1+"/interface/newmail.php?module=MSG&userid=";
                var bytes = System.Text.Encoding.UTF8.GetBytes(strUserId);
                // The mail host takes the user id as base64 of its UTF-8 bytes, so "kim" becomes
                // "a2lt".
                var encodedString = Convert.ToBase64String(bytes);
                strUrl += encodedString;

                if (strCmpId == "C669135533")
                {
                    strCmpDomain = "ZGJjcy5jby5rcg==";
                }
                else if (strCmpId == "C312740569")
                {
                    strCmpDomain = "c2Vvd29uZ29sZi5jby5rcg==";
                }
                else
                {
                    strCmpDomain = "ZGFlYm8yMS5jby5rcg==";
                }
                strUrl += "&domain=";
                strUrl += strCmpDomain;
                response = await hpClient.GetStringAsync(strUrl);
                strCount = response.Trim();
                badgCnt += Convert.ToInt32(strCount);
            }
            catch (Exception )
            {
                return;
            }

            var badgeCount = DependencyService.Get<IBadgeCount>();
            badgeCount.SetBadge(badgCnt, null);
        }
    }
}
