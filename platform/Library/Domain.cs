/*
 * Provides the shared identity contract, a generic table of named, directed links between any two
 * identifiable objects, key/value meta data per object, and a name-keyed factory registry.
 * RelationshipLink's static methods read and write through Store. Create stamps both type strings
 * from TypeName and the current local time. The finders return links ordered oldest first, so
 * callers that take FirstOrDefault get the earliest link. IoC keys factories by the interface's
 * short type name, and Resolve throws until Register or RegisterDefaults has stored a factory
 * under that name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using SYNEMEX.Data;

namespace SYNEMEX.Library.Domain
{
    /// <summary>
    /// Anything with an identity that relationship links and meta data can point at.
    /// </summary>
    public interface ISynemexIdentifiable
    {
        /// <summary>
        /// Callers in this document read the id with GetValueOrDefault, so a null id is queried and
        /// linked as Guid.Empty.
        /// </summary>
        Guid? Id { get; }
    }

    /// <summary>
    /// A directed, named link from one object to another (tbl_relationshipLinks). The object types
    /// are written as "full name, namespace, Version=1.0.0.0, ...", the form the given SQL compares.
    /// </summary>
    [Table("tbl_relationshipLinks")]
    public class RelationshipLink
    {
        public Guid? Id { get; set; }
        public Guid SourceObjectId { get; set; }
        public string SourceObjectType { get; set; }
        public Guid TargetObjectId { get; set; }
        public string TargetObjectType { get; set; }
        public string LinkName { get; set; }
        public DateTime? CreatedOn { get; set; }

        public static string TypeName(object item)
        {
            var type = item.GetType();
            return string.Format("{0}, {1}, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", type.FullName, type.Namespace);
        }

        public static List<RelationshipLink> GetBySourceObjectAndLinkName(ISynemexIdentifiable source, string linkName)
        {
            return GetBySourceIdAndLinkName(source.Id.GetValueOrDefault(), linkName);
        }

        public static List<RelationshipLink> GetBySourceIdAndLinkName(Guid sourceId, string linkName)
        {
            // @p0 and @p1 bind positionally to sourceId and linkName. Ordering by CreatedOn, then
            // by the row id when timestamps tie, gives a stable oldest-first list.
            return Store.Query<RelationshipLink>("SELECT * FROM tbl_relationshipLinks WHERE sourceObjectID = @p0 AND linkName = @p1 ORDER BY CreatedOn, rowid", sourceId, linkName);
        }

        public static List<RelationshipLink> GetByTargetObjectAndLinkName(ISynemexIdentifiable target, string linkName)
        {
            return GetByTargetIdAndLinkName(target.Id.GetValueOrDefault(), linkName);
        }

        public static List<RelationshipLink> GetByTargetIdAndLinkName(Guid targetId, string linkName)
        {
            return Store.Query<RelationshipLink>("SELECT * FROM tbl_relationshipLinks WHERE targetObjectID = @p0 AND linkName = @p1 ORDER BY CreatedOn, rowid", targetId, linkName);
        }

        /// <summary>
        /// Does not look for an existing identical link. Callers that need uniqueness, such as
        /// MakeAvailable and AssociateItemWithTrainingRecord, check before calling.
        /// </summary>
        public static RelationshipLink Create(ISynemexIdentifiable source, string linkName, ISynemexIdentifiable target)
        {
            var link = new RelationshipLink
            {
                SourceObjectId = source.Id.GetValueOrDefault(),
                SourceObjectType = TypeName(source),
                TargetObjectId = target.Id.GetValueOrDefault(),
                TargetObjectType = TypeName(target),
                LinkName = linkName,
                CreatedOn = DateTime.Now
            };
            Store.Save(link, true);
            return link;
        }

        /// <summary>
        /// Has the same effect as Create, but the saved link is discarded.
        /// </summary>
        public static void CreateNoReturn(ISynemexIdentifiable source, string linkName, ISynemexIdentifiable target)
        {
            Create(source, linkName, target);
        }

        /// <summary>
        /// Fetches every link of this name from the source and deletes them all in one Store.Delete
        /// call. An empty list is passed through as it is.
        /// </summary>
        public static void DeleteBySourceObjectAndLinkName(ISynemexIdentifiable source, string linkName)
        {
            Store.Delete(GetBySourceObjectAndLinkName(source, linkName));
        }

        /// <summary>
        /// Removes only this row, leaving any other links with the same ends and name in place.
        /// </summary>
        public void Delete()
        {
            Store.Delete(new[] { this });
        }
    }

    /// <summary>
    /// A key and value stored against an object (tbl_metaDataItems).
    /// </summary>
    [Table("tbl_metaDataItems")]
    public class MetaDataItem
    {
        public Guid? Id { get; set; }
        [Column("objectId")]
        public Guid ObjectId { get; set; }
        [Column("metaKey")]
        public string Key { get; set; }
        [Column("metaValue")]
        public string Value { get; set; }

        /// <summary>
        /// The key may be any object and is compared through its ToString, so an enum key matches
        /// by its member name. The comparison ignores case, and every matching item is returned, so
        /// duplicate keys give several results.
        /// </summary>
        public static List<MetaDataItem> GetByKeyForObject(ISynemexIdentifiable item, object key)
        {
            var id = item.Id.GetValueOrDefault();
            var name = key.ToString();
            return Store.Where<MetaDataItem>(m => m.ObjectId == id && string.Equals(m.Key, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The container the application resolves its providers and DAOs from, by type or by interface name.
    /// </summary>
    public static class IoC
    {
        /// <summary>
        /// The key is the type's Name without its namespace. If two interfaces share a short name,
        /// the later registration replaces the earlier one.
        /// </summary>
        static readonly Dictionary<string, Func<object>> _registrations = new Dictionary<string, Func<object>>();

        public static void Register<TService>(Func<TService> create) where TService : class
        {
            lock (_registrations)
            {
                // The indexer overwrites, so registering again under the same interface replaces
                // the factory. Code that registers after RegisterDefaults wins.
                _registrations[typeof(TService).Name] = create;
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException if the factory stored under T's short name returns
        /// something that is not a T.
        /// </summary>
        public static T Resolve<T>()
        {
            return (T)Resolve(typeof(T).Name);
        }

        public static object Resolve(string name)
        {
            Func<object> create;
            // The lock covers only the lookup. The factory runs outside it, so a slow constructor
            // does not block other resolutions.
            lock (_registrations)
            {
                if (!_registrations.TryGetValue(name, out create))
                {
                    throw new InvalidOperationException("Nothing is registered for " + name);
                }
            }
            return create();
        }

        /// <summary>
        /// Registers every provider and DAO the application resolves; the start and the tests call it.
        /// </summary>
        public static void RegisterDefaults()
        {
            // Each default factory calls new, so every Resolve of these interfaces returns a fresh
            // instance rather than a shared one.
            Register<SYNEMEX.Data.IDatabaseProvider>(() => new SYNEMEX.Data.DatabaseProvider());
            Register<SYNEMEX.PDL.InputOutput.DAO.IResourceDao>(() => new SYNEMEX.PDL.InputOutput.DAO.ResourceDaoInFileSystemWithTimeStamp());
            Register<SYNEMEX.PDL.TrainingManager.Domain.ITrainingCategoriesProvider>(() => new SYNEMEX.PDL.TrainingManager.Domain.CategoriesForNsan());
            Register<SYNEMEX.PDL.TrainingManager.Domain.ITrainingRecordsProvider>(() => new SYNEMEX.PDL.TrainingManager.Domain.TrainingRecordsProvider());
            Register<SYNEMEX.PDL.TrainingManager.Domain.ICoursesProvider>(() => new SYNEMEX.PDL.TrainingManager.Domain.CoursesProvider());
            Register<SYNEMEX.PDL.TrainingManager.Domain.ITrainingCoursesProvider>(() => new SYNEMEX.PDL.TrainingManager.Domain.TrainingCoursesProvider());
            Register<SYNEMEX.PDL.TrainingManager.Domain.ISupportingFilesProvider>(() => new SYNEMEX.PDL.TrainingManager.Domain.SupportingFilesProvider());
            Register<SYNEMEX.PDL.TrainingManager.Domain.IIndividualContractorsStrategy>(() => new SYNEMEX.PDL.TrainingManager.Domain.IndividualContractorsStrategy());
            Register<SYNEMEX.PDL.Alerts.Domain.IAlertsProvider>(() => new SYNEMEX.PDL.Alerts.Domain.AlertsProvider());
            Register<SYNEMEX.PDL.EmailGeneration.Domain.ProviderContracts.IEmailTemplateProvider>(() => new SYNEMEX.PDL.EmailGeneration.Domain.EmailTemplateProvider());
            Register<SYNEMEX.PDL.Emails.Domain.DataContracts.IEmailService>(() => new SYNEMEX.PDL.Emails.Domain.EmailService());
        }
    }
}
