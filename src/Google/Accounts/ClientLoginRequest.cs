/*
 * Wraps the Google ClientLogin protocol as an HttpPostClientProtocol. Request properties hold the
 * form fields, and Login checks them and calls LoginRaw, which posts them as an HTML form and
 * parses the text reply into a ClientSecurityToken through the regexes in its Match attributes. A
 * 403 reply is parsed the same way into a ClientLoginException and thrown. When that exception
 * carries a captcha, GetCaptcha returns a Captcha whose Answer the caller fills and assigns to the
 * Captcha property, so the next Login sends the token and answer with the credentials.
 */
using System;
using System.Configuration;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;

namespace Google.Accounts
{
    /// <summary>
    /// This class is a programmatic wrapper for Google Account's 
    /// ClientLogin Protocol, posting the login form over HTTP.
    /// All names and properties directly mirror the Protocol's names. Certain bits 
    /// of this have been enhanced with .NET features such as Classes and 
    /// Exceptions for more natural use with .NET.
    /// </summary>
#pragma warning disable 1591
    public class ClientLoginRequest : HttpPostClientProtocol
    {
        /// <summary>
        /// The constructor copies these three defaults into Service, AccountType and Source;
        /// setting the properties afterwards replaces them.
        /// </summary>
        public const string DefaultService = "xapi";
        public const string DefaultAccountType = "HOSTED";
        public const string DefaultSource = "Company-ApplicationName-Version";
        private string _accountType = "";
        private Captcha _captcha;
        private string _email = "";
        private string _password = "";
        private string _service = "";
        private string _source = "";

        /// <summary>
        /// Constructor for the ClientLoginRequest class, with the appropriate
        /// web service url and timeout.
        /// </summary>
        public ClientLoginRequest()
        {
            Service = DefaultService;
            AccountType = DefaultAccountType;
            Source = DefaultSource;
            // The endpoint comes from the GoogleClientLogin app setting; a missing key yields a
            // null Url.
            Url = ConfigurationManager.AppSettings["GoogleClientLogin"];
            // Set the timeout to 15 seconds.
            Timeout = (int) new TimeSpan(0, 0, 15).TotalMilliseconds;
        }

        public string AccountType
        {
            get { return _accountType; }
            set { _accountType = value; }
        }

        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        public string Service
        {
            get { return _service; }
            set { _service = value; }
        }

        public string Source
        {
            get { return _source; }
            set { _source = value; }
        }

        public Captcha Captcha
        {
            get { return _captcha; }
            set { _captcha = value; }
        }

        /// <summary>
        /// Perform an HTTP POST to request the account be authenticated via 
        /// ClientLogin.
        /// </summary>
        /// <returns>A Google.Accounts.ClientSecurityToken instance
        /// representing the client's account security</returns>
        /// <exception cref="Google.Accounts.ClientLoginException">Thrown if the
        /// server rejects the request.</exception>
        public ClientSecurityToken Login()
        {
            // The fields start as empty strings and the constructor fills three of them, so these
            // checks fail only after a property is set to null explicitly; empty values pass.
            if (Email == null)
                throw new InvalidOperationException("The email must be set");
            if (Password == null)
                throw new InvalidOperationException("The password must be set");
            if (Source == null)
                throw new InvalidOperationException("The source must be set");
            if (Service == null)
                throw new InvalidOperationException("The service must be set");

            // Send a request.
            try
            {
                string email = Email.IndexOf('@') == -1 ? Email + "@gmail.com" : Email;
                // Without a captcha, both the captcha token and the answer are sent as null.
                ClientSecurityToken token = LoginRaw(AccountType, email, Password, Service,
                                                     Source,
                                                     Captcha != null ? Captcha.Token : null,
                                                     Captcha != null ? Captcha.Answer : null);
                token.Email = email;
                return token;
            }
            catch (WebException exc)
            {
                HttpWebResponse result = (HttpWebResponse)exc.Response;
                // Only a 403 reply with a response body is parsed. ReadClientLoginFailureResponse
                // always throws, so throw; rethrows the original WebException only for other
                // status codes or a missing response, such as after a timeout.
                if (result != null && result.StatusCode == HttpStatusCode.Forbidden)
                    ReadClientLoginFailureResponse(result);
                throw;
            }
        }

        /// <summary>
        /// HtmlFormParameterWriter posts the parameters as form fields named after them, so names
        /// like Email and Passwd are the field names sent. TextReturnReader maps the text reply
        /// onto ClientSecurityToken's Match properties.
        /// </summary>
        [HttpMethod(typeof(TextReturnReader), typeof(HtmlFormParameterWriter))]
        public ClientSecurityToken LoginRaw(string accountType, string Email,
                                            string Passwd, string service,
                                            string source,
                                            string logintoken, string logincaptcha)
        {
            // The first argument must be this method's name, since Invoke uses it to find the
            // reader and writer declared in the HttpMethod attribute.
            return
                (ClientSecurityToken)
                Invoke("LoginRaw", Url, new object[]
                                            {
                                                accountType, Email, Passwd, service,
                                                source,
                                                logintoken, logincaptcha
                                            });
        }

        /// <summary>
        /// Throws a ClientLoginException exception from a failure response from Google.
        /// </summary>
        /// <param name="response">The incoming HTTP Response.</param>
        /// <exception cref="Google.Accounts.ClientLoginException">Always throws the 
        /// appropriate exception type from the incoming HTTP Response.
        /// </exception>
        internal static void ReadClientLoginFailureResponse(HttpWebResponse response)
        {
            // The same TextReturnReader machinery is pointed at ClientLoginException, so its Match
            // properties are filled from the failure body.
            TextReturnReader reader = new TextReturnReader();
            reader.Initialize(new PatternMatcher(typeof(ClientLoginException)));
            using (System.IO.Stream stream = response.GetResponseStream())
            {
                // The parsed object is thrown from inside the using block, which still disposes
                // the response stream.
                throw (ClientLoginException)reader.Read(response, stream);
            }
        }
    }
    /// <summary>
    /// This is the ClientSecurityToken class mirroring the Google Protocol.
    /// </summary>
    [Serializable]
    public class ClientSecurityToken
    {
        private string _auth = "";
        private string _email = "";
        private string _lsid = "";
        private string _sid = "";

        public string Email
        {
          get { return _email; }
          set { _email = value; }
        }

        /// <summary>
        /// Each pattern takes the run of non-whitespace after its key, e.g. a line "Auth=abc" sets
        /// Auth to "abc".
        /// </summary>
        [Match("Auth=(\\S+)")]
        public string Auth
        {
            get { return _auth; }
            set { _auth = value; }
        }

        [Match("SID=(\\S+)")]
        public string SID
        {
            get { return _sid; }
            set { _sid = value; }
        }

        [Match("LSID=(\\S+)")]
        public string LSID
        {
            get { return _lsid; }
            set { _lsid = value; }
        }
    }
    /// <summary>
    /// This is the ClientLoginException class mirroring the Google Protocol.
    /// </summary>
    public class ClientLoginException : Exception
    {
        private string _captcha = "";
        private string _captchaURL = "";
        private ClientLoginErrorCode _error = ClientLoginErrorCode.NotVerified;
        private string _url = "";

        /// <summary>
        /// The lookbehind keeps a "CaptchaUrl=..." line from being taken as URL; only a plain
        /// "Url=..." line matches.
        /// </summary>
        [Match("(?<!Captcha)Url=(\\S+)")]
        public string URL
        {
            get { return _url; }
            set { _url = value; }
        }

        [Match("Error=(\\S+)")]
        public ClientLoginErrorCode ErrorCode
        {
            get { return _error; }
            set { _error = value; }
        }

        [Match("CaptchaToken=(\\S+)")]
        public string CaptchaToken
        {
            get { return _captcha; }
            set { _captcha = value; }
        }

        [Match("CaptchaUrl=(\\S+)")]
        public string CaptchaURL
        {
            get { return _captchaURL; }
            set { _captchaURL = value; }
        }

        public Captcha GetCaptcha()
        {
            // A Captcha is built when the error code asks for one or both captcha fields are
            // non-null. If the code asks but a field is null, it throws rather than return a
            // partial captcha; otherwise the result is null.
            if (ErrorCode == ClientLoginErrorCode.CaptchaRequired ||
                (CaptchaToken != null && CaptchaURL != null))
            {
                if (CaptchaToken == null || CaptchaURL == null)
                    throw new InvalidOperationException("The captcha is incomplete.");
                return new Captcha(CaptchaToken, new Uri(CaptchaURL));
            }
            return null;
        }

        public override string Message
        {
            // Example: a CaptchaRequired error reads "The client login attempt failed with status
            // CaptchaRequired".
            get { return string.Format("The client login attempt failed with status {0}", ErrorCode); }
        }
    }
#pragma warning restore 1591

    public class Captcha
    {
        private Uri _imageUrl;
        private string _token = "";
        private string _answer = "";

        /// <summary>
        /// Internal, so code outside this assembly cannot construct one directly; Answer starts
        /// empty until the caller fills in what the image at ImageUrl shows.
        /// </summary>
        internal Captcha(string token, Uri imageUrl)
        {
            Token = token;
            ImageUrl = imageUrl;
            Answer = "";
        }

        public string Token
        {
            get { return _token; }
            set { _token = value; }
        }

        public Uri ImageUrl
        {
            get { return _imageUrl; }
            set { _imageUrl = value; }
        }

        /// <summary>
        /// Login sends this value as the captcha answer together with Token.
        /// </summary>
        public string Answer
        {
            get { return _answer; }
            set { _answer = value; }
        }
    }
}
