// Stand-in for the CMS host: the smallest backoffice API through which a user saves or deletes
// an entity as the backoffice would, e.g.
//   POST umbraco/backoffice/api/Entities/PostSave?type=ContentType  {"Name":"Home","Alias":"home"}
//   POST umbraco/backoffice/api/Entities/PostDelete?type=ContentType&key=<guid>
// The save goes through the entity's service, which raises its event.
using System;
using System.Linq;
using System.Net;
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
            Services.Save(item);
            return item;
        }

        [HttpPost]
        public IEntity PostDelete(string type, Guid key)
        {
            var entityType = FindType(type);
            IEntity item = Services.SchemaEntities.FirstOrDefault(e => e.Key == key && entityType.IsInstanceOfType(e));
            if (item == null && entityType == typeof(Content))
                item = Services.ContentService.GetByKey(key);
            if (item == null && entityType == typeof(Media))
                item = Services.MediaService.GetByKey(key);
            if (item == null)
                throw new HttpResponseException(HttpStatusCode.NotFound);
            Services.Delete(item, Security.GetUserId());
            return item;
        }

        private static Type FindType(string name)
        {
            var type = typeof(IEntity).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(IEntity).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            return type;
        }
    }
}
