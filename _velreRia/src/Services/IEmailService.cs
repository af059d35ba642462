/*
 * Opens an email with recipients, subject, body and any number of attachment paths, and reports
 * whether email can be sent.
 */
namespace _velreRia.Services
{
    public interface IEmailService
    {
        bool CanSendEmail { get; }

        string FileProviderAndroid { get; set; }

        void OpenEmail(string to, string subject, string body, params string[] attachments);
    }
}
