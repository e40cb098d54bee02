/*
 * Enumerates eight named client-login error codes, starting at zero.
 */
namespace Google.Accounts 
{    
    public enum ClientLoginErrorCode {BadAuthentication, NotVerified, TermsNotAgreed, CaptchaRequired,
                                      Unknown, AccountDeleted,AccountDisabled,ServiceUnavailable};


}
