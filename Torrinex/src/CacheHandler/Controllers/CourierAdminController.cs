/*
 * Exposes two authorized back-office GET actions that return a status string right away. Rebuild
 * queues a RebuildCourierFilesTask on the singleton TaskManager and does no work itself.
 * ForceDeploy requests a deploy by writing an empty deploy marker file, unless a progress marker
 * file already exists.
 */
using System;
using System.IO;
using System.Web.Http;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Managers;
using Torrinex.CacheHandler.Tasks;
using Umbraco.Web.WebApi;

namespace Torrinex.CacheHandler.Controllers
{
    public class CourierAdminController : UmbracoAuthorizedApiController
    {
        private readonly IFileSystem _fileSystem;

        /// <summary>
        /// Lets a derived class supply the file system whose marker paths and task both actions
        /// use.
        /// </summary>
        protected CourierAdminController(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public CourierAdminController()
        {
            _fileSystem = new FileSystem(AppDomain.CurrentDomain.BaseDirectory);
        }
        
        [HttpGet]
        public string Rebuild(bool includeAll = false)
        {
            var task = new RebuildCourierFilesTask(_fileSystem, includeAll);
            TaskManager.Instance.Add(task);

            return "Rebuilding";
        }

        [HttpGet]
        public string ForceDeploy()
        {
            // Only the progress marker decides; an existing deploy marker is overwritten with
            // empty content.
            if (File.Exists(_fileSystem.AbsoluteDeployProgressMarkerPath) == false)
            {
                File.WriteAllText(_fileSystem.AbsoluteDeployMarkerPath, "");
                return "Deploy started";
            }

            return "Deploy already running";
        }
    }
}
