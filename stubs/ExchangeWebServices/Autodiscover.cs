// Stand-in for the Exchange Web Services Managed API (no registry serves it here): the one
// Autodiscover type that GarroRix names. See README.md.
namespace Microsoft.Exchange.WebServices.Autodiscover
{
    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);
}
