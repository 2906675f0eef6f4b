using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using SYNEMEX.Data;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.EvidenceManager.Domain.Contracts;
using SYNEMEX.PDL.InputOutput.DAO;

namespace SYNEMEX.PDL.InputOutput.Domain
{
    /// <summary>
    /// An uploaded file (tbl_resources); its content is kept by the registered IResourceDao, its
    /// FileName is the name as stored (time-stamped when that DAO adds a stamp). As a supporting
    /// file of a record its own Id is also its ResourceId.
    /// </summary>
    [Table("tbl_resources")]
    public class Resource : ISynemexIdentifiable, IEvidenceManagerItem
    {
        public Guid? Id { get; set; }
        public string FileName { get; set; }
        public string OriginalFileName { get; set; }
        public Guid OwnerId { get; set; }
        public long Size { get; set; }
        public DateTime CreatedOn { get; set; }

        public string Name
        {
            get { return FileName; }
        }

        public Guid? ResourceId
        {
            get { return Id; }
        }

        static IResourceDao Dao
        {
            get { return (IResourceDao)IoC.Resolve("IResourceDao"); }
        }

        public static Resource GetById(Guid id)
        {
            return Store.First<Resource>(resource => resource.Id == id);
        }

        /// <summary>
        /// The resources that the given object links to with the given link name.
        /// </summary>
        public static List<Resource> GetLinkedFrom(Guid sourceId, string linkName)
        {
            return RelationshipLink.GetBySourceIdAndLinkName(sourceId, linkName)
                .Select(link => GetById(link.TargetObjectId))
                .Where(resource => resource != null).ToList();
        }

        /// <summary>
        /// Returns the user's resource with the same name and content when there is one, else
        /// stores the content as a new resource.
        /// </summary>
        public static Resource CreateIfNotExistsAndNameNotMatch(Guid userId, Stream content, string fileName)
        {
            var bytes = ReadAll(content);
            var existing = Store.Where<Resource>(r => r.OwnerId == userId && r.OriginalFileName == fileName && r.Size == bytes.Length)
                .FirstOrDefault(r => ReadAll(r.OpenContent()).SequenceEqual(bytes));
            if (existing != null) return existing;

            var dao = Dao;
            var resource = new Resource
            {
                Id = Guid.NewGuid(),
                OriginalFileName = fileName,
                FileName = dao.StoredName(fileName),
                OwnerId = userId,
                Size = bytes.Length,
                CreatedOn = DateTime.Now
            };
            dao.Write(resource.Id.Value, bytes);
            Store.Save(resource, true);
            return resource;
        }

        public Stream OpenContent()
        {
            return Dao.Read(Id.GetValueOrDefault());
        }

        public void Delete()
        {
            Dao.Delete(Id.GetValueOrDefault());
            Store.Delete(new[] { this });
        }

        static byte[] ReadAll(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                if (stream.CanSeek) stream.Position = 0;
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}

namespace SYNEMEX.PDL.InputOutput.DAO
{
    /// <summary>
    /// Keeps resource content.
    /// </summary>
    public interface IResourceDao
    {
        string StoredName(string fileName);
        void Write(Guid resourceId, byte[] content);
        Stream Read(Guid resourceId);
        void Delete(Guid resourceId);
    }

    /// <summary>
    /// Keeps each resource's content as a file under App_Data/Resources.
    /// </summary>
    public class ResourceDaoInFileSystem : IResourceDao
    {
        protected static string Folder
        {
            get
            {
                var appData = HostingEnvironment.MapPath("~/App_Data") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
                var folder = Path.Combine(appData, "Resources");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public virtual string StoredName(string fileName)
        {
            return fileName;
        }

        public void Write(Guid resourceId, byte[] content)
        {
            File.WriteAllBytes(Path.Combine(Folder, resourceId.ToString("D")), content);
        }

        public Stream Read(Guid resourceId)
        {
            return File.OpenRead(Path.Combine(Folder, resourceId.ToString("D")));
        }

        public void Delete(Guid resourceId)
        {
            var path = Path.Combine(Folder, resourceId.ToString("D"));
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// As ResourceDaoInFileSystem, and the stored name carries a 20-character time stamp
    /// ("_" and the 19-digit ticks) after the file name.
    /// </summary>
    public class ResourceDaoInFileSystemWithTimeStamp : ResourceDaoInFileSystem
    {
        public override string StoredName(string fileName)
        {
            return fileName + "_" + DateTime.Now.Ticks.ToString("D19");
        }
    }
}

namespace SYNEMEX.PDL.EvidenceManager.Domain.Contracts
{
    /// <summary>
    /// A supporting file that can be attached to a training record.
    /// </summary>
    public interface IEvidenceManagerItem
    {
        Guid? Id { get; }
        string Name { get; }
        Guid? ResourceId { get; }
    }
}
