/*
 * Holds the service settings: WeChat request URL templates, with {0} standing for the access
 * token, and the token used to check request signatures.
 */
using EasyGame;

namespace wxTokenService
{
    class AppSetting
    {
        public string createMenuUrl;
        public string wxAccessTokenUrl = @"https://api.weixin.qq.com/cgi-bin/token?grant_type=client_credential&appid=YOUR_APP_ID&secret=YOUR_APP_SECRET";
        public string wxJSTokenUrl = "https://api.weixin.qq.com/cgi-bin/ticket/getticket?access_token={0}&type=jsapi";
        public string token = "YOUR_TOKEN";
    }
}
