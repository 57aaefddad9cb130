/*
 * Base classes for the HTTP proxies. The non-generic class holds the web client and service
 * manager, builds Url from the service endpoint, and offers delete and post helpers. The generic
 * class adds per-entity action paths plus create, delete, update, get and query methods. Every
 * helper awaits the web client, throws an Exception with the server's error text when the reply is
 * flagged HasError, and otherwise returns its Value. A subclass must assign the action_* fields in
 * InitQueryUrl, which the generic constructor calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Telvevan.Core;
using System.Web;

namespace Telvevan.FibroViewLite.Client
{
    public class DataServiceProxy
    {
        protected IWebClient lc;
        /// <summary>
        /// Both names refer to the same client: http is a read-only view of lc, so reassigning lc
        /// changes http too.
        /// </summary>
        protected IWebClient http => lc;
        protected IServiceManager serviceManager;

        protected string Url
        {
            get
            {
                return serviceManager?.GetServiceEndpoint() + "/";
            }
        }

        public DataServiceProxy(IWebClient http, IServiceManager serviceManager)
        {
            lc = http;
            this.serviceManager = serviceManager;
        }

        /// <summary>
        /// 不具有泛型的方法
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        protected async Task<bool> DeleteInternal(string url)
        {
            try
            {
                // The Delete reply's Value is the boolean the service returns for the deletion.
                var response = await lc.Delete(url);
                if (response.HasError)
                {
                    throw new Exception(response.Error);
                }
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 具有泛型的方法
        /// </summary>
        /// <typeparam name="TOUT"></typeparam>
        /// <typeparam name="TIN"></typeparam>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        protected async Task<TOUT> PostInternal<TOUT, TIN>(string url, TIN data = default(TIN))
        {
            try
            {
                // data defaults to default(TIN), so a call without a body posts null for reference
                // types.
                var response = await lc.Post<TOUT>(url, data);
                if (response.HasError)
                {
                    throw new Exception(response.Error);
                }
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

}

namespace Telvevan.FibroViewLite.Client
{
    /// <summary>
    /// 只支持具有泛型T的数据库方法
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class DataServiceProxy<T> : DataServiceProxy, IDataService<T>
    {

        protected string action_query;
        protected string action_create;
        protected string action_delete;
        protected string action_deletemodel;
        protected string action_update;
        protected string action_queryall;
        protected string action_querybyid;
        protected string action_querybyids;

        /// <summary>
        /// 象征性的进行普通查询基类的数据
        /// </summary>
        public abstract void InitQueryUrl();

        public DataServiceProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
            // A virtual call made from the base constructor runs before the subclass constructor
            // body. The action paths are therefore set by the time any method can run. Assignments
            // in a subclass constructor body would happen afterwards and overwrite them.
            InitQueryUrl();
        }

        #region protected Method

        protected async Task<IEnumerable<T>> QueryInternal(string url, Expression<Func<T, bool>> query)
        {
            try
            {
                // The expression tree goes to the web client's Query, and its result is returned
                // directly. No HasError check applies on this path.
                return await lc.Query(url, query);
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected async Task<IEnumerable<T>> GetInternal(string url)
        {
            try
            {
                var response = await lc.Get<IEnumerable<T>>(url);
                if (response.HasError)
                {
                    throw new Exception(response.Error);
                }
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获取本地数据库的单挑数据
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        protected async Task<T> GetInternalSingle(string url)
        {
            try
            {
                var response = await lc.Get<T>(url);
                if (response.HasError)
                {
                    throw new Exception(response.Error);
                }
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected async Task<T> PostInternal(string url, T data)
        {
            try
            {
                var response = await lc.Post<T>(url, data);
                if (response.HasError)
                {
                    throw new Exception(response.Error);
                }
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion protected Method

        #region Interface Method

        /// <summary>
        /// Adding data in local
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public virtual async Task<T> Create(T model)
        {
            return await PostInternal(Url + "//" + action_create, model);
        }

        public virtual async Task<bool> DeleteModel(ExtendMessageData<T> userMessageData)
        {
            return await PostInternal<bool, ExtendMessageData<T>>(Url + "//" + action_deletemodel, userMessageData);
        }

        /// <summary>
        /// Deleting data
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task<bool> Delete(string id)
        {
            // The id is HTML-encoded before it is appended, so characters such as & and < become
            // entities. For example, a&b turns into a&amp;b in the path.
            return await DeleteInternal(Url + "//" + action_delete + "/" + HttpUtility.HtmlEncode(id));
        }

        /// <summary>
        /// Getting all data in local
        /// </summary>
        /// <param name="withDetails"></param>
        /// <returns></returns>
        public virtual async Task<IEnumerable<T>> GetAll(bool withDetails)
        {
            // The flag is rendered with bool.ToString, so the query string reads details=True or
            // details=False.
            return await GetInternal(Url + "//" + action_queryall + "?details=" + withDetails);
        }

        /// <summary>
        /// 根据id获取本地数据库的值
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task<T> GetById(string id)
        {
            // The service returns a list, and SingleOrDefault reduces it. An empty list gives
            // default(T), more than one item throws InvalidOperationException, and a null list
            // throws ArgumentNullException.
            return (await GetInternal(Url + "//" + action_querybyid + "/" + HttpUtility.HtmlEncode(id))).SingleOrDefault();
        }       

        public virtual async Task<IEnumerable<T>> GetByIds(IEnumerable<string> ids)
        {
            return await PostInternal<IEnumerable<T>, IEnumerable<string>>(Url + "//" + action_querybyids, ids);
        }

        /// <summary>
        /// 查询本地数据
        /// </summary>
        /// <param name="query"></param>
        /// <param name="withDetails"></param>
        /// <returns></returns>
        public virtual async Task<IEnumerable<T>> Query(Expression<Func<T, bool>> query, bool withDetails = false)
        {
            // The details flag travels in the query string, and the filter expression travels
            // through QueryInternal.
            return await QueryInternal(Url + "//" + action_query + "?details=" + withDetails, query);
        }

        /// <summary>
        /// Update the data changes
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public virtual async Task<bool> Update(T model)
        {
            return await PostInternal<bool, T>(Url + "//" + action_update, model);
        }
        #endregion Interface Method
    }
}
