/*
 * Attaches a fixed set of skirting details to Revit elements through extensible storage and reads
 * them back. GetSchema returns the schema registered under a fixed GUID, or builds it once, and
 * every other method goes through it, so field names and types must match between writing and
 * reading. WriteMetadata stores host wall, room and profile ids as integers along with names,
 * offsets and a timestamp. HasMetadata and GetWallId read that entity back and return false or 0
 * on any miss.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Licensing;

namespace ScheduleExport
{
    /// <summary>
    /// Safely stores RalroLix Sweep generation metadata inside Revit's ExtensibleStorage.
    /// </summary>
    public static class SkirtingMetadata
    {
        private const string SchemaKey = "RalroLix_SkirtingMetadata";
        /// <summary>
        /// Revit identifies a schema by its GUID, so once this GUID is registered its field list
        /// cannot change; different fields need a new GUID.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid(Resources2.Messages.gbh());

        public static Schema GetSchema()
        {
            // The lookup comes first because building a schema under an already registered GUID
            // fails; the first caller builds it and later calls reuse it.
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            // Public access lets any add-in read or change these entities.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetSchemaName(Resources2.Messages.gaz());

            builder.AddSimpleField(Resources2.Messages.fxl(), typeof(string));
            builder.AddSimpleField(Resources2.Messages.fxm(), typeof(string));
            builder.AddSimpleField(Resources2.Messages.gba(), typeof(int)); // Host Wall ElementId
            builder.AddSimpleField(Resources2.Messages.fxo(), typeof(int)); // Room ElementId
            builder.AddSimpleField(Resources2.Messages.gbb(), typeof(int)); // Sweep Profile ElementId
            builder.AddSimpleField(Resources2.Messages.gbc(), typeof(string));
            builder.AddSimpleField(Resources2.Messages.gbd(), typeof(string));
            builder.AddSimpleField(Resources2.Messages.gbe(), typeof(double)).SetSpec(SpecTypeId.Length);
            builder.AddSimpleField(Resources2.Messages.gbf(), typeof(double)).SetSpec(SpecTypeId.Length);

            builder.AddSimpleField(Resources2.Messages.fxs(), typeof(string));
            builder.AddSimpleField(Resources2.Messages.fxt(), typeof(string));

            // Finish registers the schema, so later lookups in the session find it.
            return builder.Finish();
        }

        public static void WriteMetadata(Element? element, Wall? wall, Room? room, ElementId? profileId, string? profileName, string? materialName, double horizontalOffset, double verticalOffset)
        {
            if (element == null) return;

            try
            {
                Schema schema = GetSchema();
                // A fresh entity is built on each call, and SetEntity replaces any entity of this
                // schema already on the element, so writing twice keeps only the latest values.
                Entity entity = new Entity(schema);

                entity.Set(Resources2.Messages.fxl(), Resources2.Messages.fxu());
                entity.Set(Resources2.Messages.fxm(), Resources2.Messages.fpf());
                // Ids are stored as the int values ElementIdConverter.GetIntegerValue returns, and 0 stands
                // for a null wall, room or profile. Null names get the same placeholder text
                // Analyze starts from.
                entity.Set(Resources2.Messages.gba(), wall != null ? ElementIdConverter.GetIntegerValue(wall.Id) : 0);
                entity.Set(Resources2.Messages.fxo(), room != null ? ElementIdConverter.GetIntegerValue(room.Id) : 0);
                entity.Set(Resources2.Messages.gbb(), profileId != null ? ElementIdConverter.GetIntegerValue(profileId) : 0);
                entity.Set(Resources2.Messages.gbc(), profileName ?? Resources2.Messages.gae());
                entity.Set(Resources2.Messages.gbd(), materialName ?? Resources2.Messages.gae());
                entity.Set(Resources2.Messages.gbe(), horizontalOffset, UnitTypeId.Feet);
                entity.Set(Resources2.Messages.gbf(), verticalOffset, UnitTypeId.Feet);

                // The timestamp is local time, formatted with a resource format string.
                entity.Set(Resources2.Messages.fxs(), DateTime.Now.ToString(Resources2.Messages.fxw()));
                entity.Set(Resources2.Messages.fxt(), Resources2.Messages.gbg());

                // Any failure, including a call made outside an open transaction, is swallowed and
                // leaves the element untagged without telling the caller.
                element.SetEntity(entity);
            }
            catch { }
        }

        public static bool HasMetadata(Element element)
        {
            if (element == null || !element.IsValidObject) return false;
            try
            {
                Schema schema = GetSchema();
                if (schema == null) return false;

                Entity entity = element.GetEntity(schema);
                if (entity != null && entity.IsValid())
                {
                    // An element counts as tagged only when this field holds exactly the value
                    // WriteMetadata writes; an entity of this schema with any other tag returns
                    // false.
                    string tag = entity.Get<string>(Resources2.Messages.fxm());
                    return tag == Resources2.Messages.fpf();
                }
            }
            catch { }
            return false;
        }

        public static int GetWallId(Element element)
        {
            if (element == null || !element.IsValidObject) return 0;
            try
            {
                Schema schema = GetSchema();
                if (schema == null) return 0;

                Entity entity = element.GetEntity(schema);
                if (entity != null && entity.IsValid())
                {
                    // The stored host wall id is 0 for placeholder walls built beside non-wall
                    // hosts. A 0 is also returned when there is no entity or the read fails, so
                    // callers cannot tell these cases apart.
                    return entity.Get<int>(Resources2.Messages.gba());
                }
            }
            catch { }
            return 0;
        }
    }
}
