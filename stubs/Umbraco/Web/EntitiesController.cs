// Stand-in for the CMS host: the smallest backoffice API through which a user saves or deletes
// an entity as the backoffice would, e.g.
//   POST umbraco/backoffice/api/Entities/PostSave?type=ContentType  {"Name":"Home","Alias":"home"}
//   POST umbraco/backoffice/api/Entities/PostDelete?type=ContentType&key=<guid>
// The save goes through the entity's service, which raises its event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using Umbraco.Core.Models.EntityBase;
using Umbraco.Core.Services;
using Umbraco.Web.WebApi;

namespace Umbraco.Web.Editors
{
    public class EntitiesController : UmbracoAuthorizedApiController
    {
        [HttpPost]
        public IEntity PostSave(string type, JObject entity)
        {
            var entityType = FindType(type);
            var item = (IEntity)entity.ToObject(entityType);
            Invoke("Save", item);
            return item;
        }

        [HttpPost]
        public IEntity PostDelete(string type, Guid key)
        {
            var entityType = FindType(type);
            IEntity item = Services.SchemaEntities.FirstOrDefault(e => e.Key == key && entityType.IsInstanceOfType(e));
            if (item == null && entityType == typeof(Content))
                item = Services.ContentService.GetByIdList(IdsOf(key)).FirstOrDefault();
            if (item == null && entityType == typeof(Media))
                item = Services.MediaService.GetByIdList(IdsOf(key)).FirstOrDefault();
            if (item == null)
                throw new HttpResponseException(HttpStatusCode.NotFound);
            Invoke("Delete", item);
            return item;
        }

        private IEnumerable<int> IdsOf(Guid key)
        {
            return Core.ApplicationContext.Current.DatabaseContext.Database.Fetch<int>("SELECT id FROM umbracoNode WHERE uniqueID = @0", key);
        }

        private static Type FindType(string name)
        {
            var type = typeof(IEntity).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(IEntity).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            return type;
        }

        /// <summary>
        /// Calls the service method of that name (or its Container form) whose first parameter
        /// takes the entity; a node service's Delete takes the user id too.
        /// </summary>
        private void Invoke(string action, IEntity item)
        {
            var services = typeof(ServiceContext).GetProperties().Select(p => p.GetValue(Services));
            foreach (var service in services)
            {
                var method = service.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => (m.Name == action || m.Name == action + "Container") && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(item))
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault();
                if (method != null)
                {
                    var args = method.GetParameters().Length == 1 ? new object[] { item } : new object[] { item, Security.GetUserId() };
                    method.Invoke(service, args);
                    return;
                }
            }
            throw new HttpResponseException(HttpStatusCode.BadRequest);
        }
    }
}
