/*
 * Client proxy for message templates. InitQueryUrl points the inherited CRUD action fields at
 * message-template endpoint names, and three extra calls cover a paged query, bulk import and
 * delete-by-id. Each URL is built from the inherited Url plus an action name set in InitQueryUrl,
 * so that method has to run before any request.
 */
using Telvevan.Core;
using Telvevan.Core.Pagination;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
	public class MessageTemplateProxy : DataServiceProxy<Telvevan.Core.Data.MessageTemplate>, IMessageTemplateService
	{
		private string action_querymessagetemplateswithpagination;

		private string action_importtemplate;

		private string action_deletemessagetemplatebyid;

		public MessageTemplateProxy(IWebClient http, IServiceManager serviceManager)
            : base(http, serviceManager)
		{
		}

		public override void InitQueryUrl()
		{
			action_create = "createmessagetemplate";
			action_delete = "deletemessagetemplate";
			action_query = "messagetemplatequery";
			action_update = "updatemessagetemplate";
			action_queryall = "allmessagetemplates";
			action_querybyid = "messagetemplatebyid";
			action_querybyids = "messagetemplatebyids";
			action_querymessagetemplateswithpagination = "querymessagetemplateswithpagination";
			action_importtemplate = "importtemplate";
			action_deletemessagetemplatebyid = "deletemessagetemplatebyid";
		}

		/// <summary>
		/// Page size and index become path segments, with the filter as the POST body. For example,
		/// size 20 and index 3 give {Url}//querymessagetemplateswithpagination/20/3.
		/// </summary>
		public Task<PaginationResponse<Telvevan.Core.Data.MessageTemplate>> QueryMessageTemplatesWithPagination(int pageSize, int pageIndex, Telvevan.Core.Data.MessageTemplateFilter filter)
		{
			return PostInternal<PaginationResponse<Telvevan.Core.Data.MessageTemplate>, Telvevan.Core.Data.MessageTemplateFilter>(string.Format("{0}//{1}/{2}/{3}", Url, action_querymessagetemplateswithpagination, pageSize, pageIndex), filter);
		}
		
		/// <summary>
		/// Returns the server's boolean as it comes back. The catch only rethrows, so any failure
		/// from the post reaches the caller.
		/// </summary>
		public async Task<bool> Import(IEnumerable<Telvevan.Core.Data.MessageTemplate> templates)
		{
			try
			{
				var url = Url + "//" + action_importtemplate;
				var response = await lc.Post<bool>(url, templates);
				return response.Value;
			}
			catch (Exception)
			{
				throw;
			}
		}

		public async Task<bool> DeleteById(string id)
		{
			try
			{
				Response<bool> response = await lc.Get<bool>(Url + "//" + action_deletemessagetemplatebyid + "/" + id, null);
				// Unlike Import, an error response is turned into an exception that carries the
				// server's error text.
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
