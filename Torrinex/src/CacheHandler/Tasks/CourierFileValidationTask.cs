/*
 * Runs the duplicate alias check from CourierFileValidation as a revision task, using the given
 * file system and messaging service. Each instance gets a new random id and a fixed revision
 * alias. The source and destination repositories go only to the base class, because Run uses just
 * the file system and messaging service.
 */
using System;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Tasks;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Managers;
using Torrinex.CacheHandler.Messaging;
using Repository = Umbraco.Courier.Core.Repository;

namespace Torrinex.CacheHandler.Tasks
{
    public class CourierFileValidationTask : BaseRevisionTask
    {
        private readonly IFileSystem _fileSystem;
        private readonly IMessagingService _messagingService;

        public CourierFileValidationTask(ExecutionContext executionContext, Repository source, Repository destination, IFileSystem fileSystem, IMessagingService messagingService) : base(executionContext, source, destination)
        {
            TaskDescription = "Courier File Validation";
            _fileSystem = fileSystem;
            _messagingService = messagingService;
            UniqueId = Guid.NewGuid();
            RevisionAlias = "CourierFileValidation";

        }

        public override void Run()
        {
            // A new validator is built on every Run, so no state carries over between runs.
            var validationManager = new CourierFileValidation(_fileSystem, _messagingService);
            validationManager.CheckForDuplicateAliases();
        }
    }
}
