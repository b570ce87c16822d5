/*
 * Declares the report service contracts, which add nothing to ICcaReports_V1: a plain one, duplex
 * ones bound to ICcaObjectsCallback, and IDuplexCcaReports joining both.
 */
using System.ServiceModel;

namespace CcaAPI.Interfaces
{
    [ServiceContract(Namespace = "http://localhost", CallbackContract = typeof(ICcaObjectsCallback))]
    public interface IDuplexCcaReports_V1 : ICcaReports_V1
    {
    }

    [ServiceContract(Namespace = "http://localhost")]
    public interface ICcaReports : ICcaReports_V1
    {
    }

    [ServiceContract(Namespace = "http://localhost", CallbackContract = typeof(ICcaObjectsCallback))]
    public interface IDuplexCcaReports : IDuplexCcaReports_V1, ICcaReports
    {
    }
}
