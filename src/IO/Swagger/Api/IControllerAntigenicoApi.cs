using System.Threading.Tasks;
using RestSharp;
using IO.Swagger.Client;
using IO.Swagger.Model;

namespace IO.Swagger.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IControllerAntigenicoApi : IApiAccessor
    {
        #region Synchronous Operations
        /// <summary>
        /// inviaAntigenici
        /// </summary>
        /// <remarks>
        /// inviaAntigenici
        /// </remarks>
        /// <exception cref="IO.Swagger.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="input"></param>
        /// <returns>AntigeniciOutput</returns>
        AntigeniciOutput SendAntigeniciUsingPOST (AntigeniciInput input);

        /// <summary>
        /// inviaAntigenici
        /// </summary>
        /// <remarks>
        /// inviaAntigenici
        /// </remarks>
        /// <exception cref="IO.Swagger.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="input"></param>
        /// <returns>ApiResponse of AntigeniciOutput</returns>
        ApiResponse<AntigeniciOutput> SendAntigeniciUsingPOSTWithHttpInfo (AntigeniciInput input);
        #endregion Synchronous Operations
        #region Asynchronous Operations
        /// <summary>
        /// inviaAntigenici
        /// </summary>
        /// <remarks>
        /// inviaAntigenici
        /// </remarks>
        /// <exception cref="IO.Swagger.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="input"></param>
        /// <returns>Task of AntigeniciOutput</returns>
        System.Threading.Tasks.Task<AntigeniciOutput> SendAntigeniciUsingPOSTAsync (AntigeniciInput input);

        /// <summary>
        /// inviaAntigenici
        /// </summary>
        /// <remarks>
        /// inviaAntigenici
        /// </remarks>
        /// <exception cref="IO.Swagger.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="input"></param>
        /// <returns>Task of ApiResponse (AntigeniciOutput)</returns>
        System.Threading.Tasks.Task<ApiResponse<AntigeniciOutput>> SendAntigeniciUsingPOSTAsyncWithHttpInfo (AntigeniciInput input);
        #endregion Asynchronous Operations
    }
}
