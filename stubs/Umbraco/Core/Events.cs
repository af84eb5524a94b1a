// Stand-in for the CMS host: the event arguments that its services raise.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Core.Events
{
    public delegate void TypedEventHandler<in TSender, in TEventArgs>(TSender sender, TEventArgs e);

    /// <summary>
    /// These arguments have no cancel flag or messages, and each constructor copies its entities
    /// into a new list.
    /// </summary>
    public class SaveEventArgs<TEntity> : EventArgs
    {
        public SaveEventArgs(IEnumerable<TEntity> entities)
        {
            SavedEntities = entities.ToList();
        }

        public IEnumerable<TEntity> SavedEntities { get; private set; }
    }

    public class DeleteEventArgs<TEntity> : EventArgs
    {
        public DeleteEventArgs(IEnumerable<TEntity> entities)
        {
            DeletedEntities = entities.ToList();
        }

        public IEnumerable<TEntity> DeletedEntities { get; private set; }
    }

    public class NewEventArgs<TEntity> : EventArgs
    {
        public NewEventArgs(TEntity entity)
        {
            Entity = entity;
        }

        public TEntity Entity { get; private set; }
    }

    public class MoveEventInfo<TEntity>
    {
        public MoveEventInfo(TEntity entity, int newParentId)
        {
            Entity = entity;
            NewParentId = newParentId;
        }

        public TEntity Entity { get; private set; }
        public int NewParentId { get; private set; }
    }

    public class MoveEventArgs<TEntity> : EventArgs
    {
        public MoveEventArgs(params MoveEventInfo<TEntity>[] moveInfo)
        {
            MoveInfoCollection = moveInfo.ToList();
        }

        public IEnumerable<MoveEventInfo<TEntity>> MoveInfoCollection { get; private set; }
    }
}
