// Stand-in of the host application's data model: references, containers, the project, the
// thread's context, user objects, tasks and their queries. Not the real host; it binds, looks
// up and locks for real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Events;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.SolverManager;
using Melmedex.Study.Tasks;

namespace Melmedex.Core.DataModel
{
    /// <summary>
    /// The one reference of a data object; it no longer binds once the object is deleted.
    /// </summary>
    public class DataReference
    {
        internal DataReference(string name, DataContainerReference container, DataObject target)
        {
            Name = name;
            Container = container;
            Target = target;
        }

        public string Name { get; }

        public DataContainerReference Container { get; }

        internal DataObject Target { get; }

        internal bool IsDeleted { get; set; }

        public T Bind<T>() =>
            TryBind(out T bound) ? bound : throw new InvalidOperationException(Name + " does not bind to " + typeof(T).Name);

        public bool TryBind<T>(out T bound)
        {
            if (!IsDeleted && Target is T target)
            {
                bound = target;
                return true;
            }

            bound = default;
            return false;
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// A container of data objects, such as a study, with a recursive read lock.
    /// </summary>
    public class DataContainerReference
    {
        private readonly List<DataReference> _references = new List<DataReference>();
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public DataContainerReference(string type)
        {
            Type = type;
        }

        public string Type { get; }

        internal List<DataReference> References => _references;

        public IEnumerable<DataReference> GetDataReferencesByType(string typeName) =>
            _references.Where(reference => reference.Target.GetType().Name == typeName).ToList();

        public IDisposable ReadLock()
        {
            _lock.EnterReadLock();
            return new ReadLockRelease(_lock);
        }

        private class ReadLockRelease : IDisposable
        {
            private readonly ReaderWriterLockSlim _lock;

            public ReadLockRelease(ReaderWriterLockSlim readerWriterLock)
            {
                _lock = readerWriterLock;
            }

            public void Dispose() => _lock.ExitReadLock();
        }
    }
}

namespace Melmedex.Core.DataModel.DataObjects
{
    /// <summary>
    /// A data object, held in its container under its own reference.
    /// </summary>
    public class DataObject
    {
        private readonly DataReference _reference;

        public DataObject(DataContainerReference container, string name)
        {
            _reference = new DataReference(name, container, this);
            container.References.Add(_reference);
        }

        public DataReference GetDataReference() => _reference;

        /// <summary>
        /// Takes the object out of its container and its tasks' outputs; its reference binds no more.
        /// </summary>
        public void Delete()
        {
            _reference.IsDeleted = true;
            _reference.Container.References.Remove(_reference);
            foreach (var output in _reference.Container.GetDataReferencesByType(nameof(TaskOutput)).BindWherePossible<TaskOutput>())
                output.AllOutputObjects.Remove(this);
        }
    }
}

namespace Melmedex.Core.DataModel.ProjectSystem
{
    public class Project
    {
        public List<DataContainerReference> Containers { get; } = new List<DataContainerReference>();

        public IEnumerable<DataContainerReference> GetContainersByType(string type) =>
            Containers.Where(container => container.Type == type);

        public IEnumerable<DataReference> GetDataReferencesByType(DataContainerReference container, string typeName) =>
            container.GetDataReferencesByType(typeName);
    }
}

namespace Melmedex.Core.Commands
{
    /// <summary>
    /// The context of the calling thread, set by the host.
    /// </summary>
    public static class CurrentContext
    {
        [ThreadStatic]
        private static QueryContext _current;

        public static QueryContext Current
        {
            get => _current;
            set => _current = value;
        }

        public static bool IsAvailable => _current != null;

        public static bool IsQueryContext => _current is QueryContext;

        public static QueryContext AsQueryContext => _current;

        public static CommandContext AsCommandContext => (CommandContext)_current;
    }

    public class QueryContext
    {
        protected QueryContext(Project project, EventManager eventManager)
        {
            Project = project;
            EventManager = eventManager;
        }

        public Project Project { get; }

        public EventManager EventManager { get; }
    }

    public class CommandContext : QueryContext
    {
        public CommandContext(Project project, EventManager eventManager) : base(project, eventManager)
        {
        }

        public IDisposable ContainerReadLockRecursive(DataContainerReference container) => container.ReadLock();
    }
}

namespace Melmedex.Study.Core.Common
{
    /// <summary>
    /// Where a user object runs: it provides the model that is its input.
    /// </summary>
    public interface IExecutionScope : Melmedex.Study.Core.Common.Interfaces.IProvideInputModel
    {
    }
}

namespace Melmedex.Study.Core.Common.Interfaces
{
    public interface IProvideInputModel
    {
        Model GetInputModel();
    }
}

namespace Melmedex.Study.Core.SolverManager
{
    /// <summary>
    /// A solution: the execution scope of its user objects, with the model it solves on.
    /// </summary>
    public class PhysicsDefinition : IExecutionScope
    {
        private readonly Model _inputModel;

        public PhysicsDefinition(Model inputModel)
        {
            _inputModel = inputModel;
        }

        public Model GetInputModel() => _inputModel;
    }
}

namespace Melmedex.Study.Core.Objects
{
    public class UserObject : DataObject
    {
        public UserObject(DataContainerReference container, string name) : base(container, name)
        {
        }

        public PhysicsDefinition Solution { get; set; }

        public PhysicsDefinition GetSolution() => Solution;

        /// <summary>
        /// A user object runs in the scope of its solution; without one it has none.
        /// </summary>
        public IExecutionScope GetExecutionScope() => Solution;
    }
}

namespace Melmedex.Study.Core.ExtensionMethods
{
    public static class ExtensionMethods
    {
        public static IEnumerable<T> BindWherePossible<T>(this IEnumerable<DataReference> references)
        {
            foreach (var reference in references)
            {
                if (reference.TryBind(out T bound))
                    yield return bound;
            }
        }

        public static List<TValue> GetOrCreate<TKey, TValue>(this Dictionary<TKey, List<TValue>> dictionary, TKey key)
        {
            if (!dictionary.TryGetValue(key, out var list))
            {
                dictionary[key] = list = new List<TValue>();
            }
            return list;
        }
    }
}

namespace Melmedex.Study.Common.ExtensionMethod
{
    public static class EnumerableExtensions
    {
        public static bool IsEmpty<T>(this IEnumerable<T> source) => !source.Any();
    }
}

namespace Melmedex.Study.Tasks
{
    /// <summary>
    /// A task of a study, of a type such as "Import".
    /// </summary>
    public class StudyTask : DataObject
    {
        public StudyTask(DataContainerReference container, string name, string type) : base(container, name)
        {
            Type = type;
        }

        public string Type { get; set; }
    }

    /// <summary>
    /// What a task made, held beside the task in its container.
    /// </summary>
    public class TaskOutput : DataObject
    {
        public TaskOutput(DataContainerReference container, string name, StudyTask task) : base(container, name)
        {
            Task = task;
        }

        public StudyTask Task { get; }

        public List<object> AllOutputObjects { get; } = new List<object>();
    }
}

namespace Melmedex.Study.Tasks.Logic.Queries
{
    public static class UserObjectToTaskQueryLogic
    {
        /// <summary>
        /// The task whose output in the object's container holds the object, or null.
        /// </summary>
        public static StudyTask GetTaskThatContainsUserObject(UserObject userObject) =>
            userObject.GetDataReference().Container.GetDataReferencesByType(nameof(TaskOutput))
                .BindWherePossible<TaskOutput>()
                .FirstOrDefault(output => output.AllOutputObjects.Contains(userObject))?.Task;
    }

    public static class TaskQueryLogic
    {
        public static string GetTaskType(StudyTask task) => task.Type;
    }
}
