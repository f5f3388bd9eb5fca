using Microsoft.Xrm.Client.Services;

namespace CRM2ORCH
{
    /// <summary>
    /// Opens the organization service that the connection string named Xrm, in the calling
    /// program's config, points to.
    /// </summary>
    public class Connection
    {
        //***********************************************
        //# Set Connection
        //***********************************************
        public OrganizationService setConnection()
        {
            return new OrganizationService("Xrm");
        }
    }
}
