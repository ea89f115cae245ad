/*
 * Tags finish walls with an Extensible Storage entity so they can be recognised later.
 * GetOrCreateSchema looks the schema up by a fixed GUID and builds it only when Lookup finds none,
 * defining nine simple fields. SaveFinishData fills each of those fields and attaches the entity
 * to the new finish wall. ReadFinishEntity and HasFinishEntity read it back to tell whether a wall
 * carries this data. Every method goes through GetOrCreateSchema, so the schema exists before any
 * Entity is built or read.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Licensing
{
    /// <summary>
    /// Схема метаданных для WallFinish (Extensible Storage).
    /// Хранит информацию о созданных остовах и отделке.
    /// </summary>
    public static class WallFinishStorage
    {
        /// <summary>
        /// Lookup and building use this one GUID, so the schema keeps the same identity across
        /// sessions and files.
        /// </summary>
        private static readonly Guid schemaGuid = new Guid(Resources2.Messages.fxy());
        private const string SchemaKey = "WallJoinPro_WallFinish";

        /// <summary>
        /// Получить или создать схему метаданных для WallFinish
        /// </summary>
        public static Schema GetOrCreateSchema()
        {
            // An already registered schema is reused, so the builder below runs only when Lookup
            // finds none.
            Schema schema = Schema.Lookup(schemaGuid);
            if (schema != null)
                return schema;

            var builder = new SchemaBuilder(schemaGuid);
            // Public read and write access lets code outside this vendor's add-ins read and write
            // these entities.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetSchemaName(Resources2.Messages.fxk());

            // Field names and types must match the Set calls in SaveFinishData: the third to fifth
            // fields are int and the rest are string, and a Set with a different value type fails.
            builder.AddSimpleField(Resources2.Messages.fxl(), typeof(string));
            builder.AddSimpleField(Resources2.Messages.fxm(), typeof(string));
            builder.AddSimpleField(Resources2.Messages.fxn(), typeof(int));
            builder.AddSimpleField(Resources2.Messages.fxo(), typeof(int));
            builder.AddSimpleField(Resources2.Messages.fxp(), typeof(int));
            builder.AddSimpleField(Resources2.Messages.fxq(), typeof(string));
            builder.AddSimpleField(Resources2.Messages.fxr(), typeof(string));
            builder.AddSimpleField(Resources2.Messages.fxs(), typeof(string));
            builder.AddSimpleField(Resources2.Messages.fxt(), typeof(string));

            // Finish registers the schema; after that, its field list is fixed for this GUID.
            return builder.Finish();
        }

        /// <summary>
        /// Записать данные об отделке в стену
        /// </summary>
        public static void SaveFinishData(Wall finishWall, Wall sourceWall, 
                                      Room room, int layerNumber, 
                                      string baseConstraintInfo, string topConstraintInfo)
        {
            var entity = new Entity(GetOrCreateSchema());

            entity.Set(Resources2.Messages.fxl(), Resources2.Messages.fxu());
            entity.Set(Resources2.Messages.fxm(), Resources2.Messages.fxv());
            // -1 stands in for a missing source wall or room, so readers must treat -1 as "none"
            // rather than as an element id.
            entity.Set(Resources2.Messages.fxn(), sourceWall != null ? ElementIdConverter.GetIntegerValue(sourceWall.Id) : -1);
            entity.Set(Resources2.Messages.fxo(), room != null ? ElementIdConverter.GetIntegerValue(room.Id) : -1);
            entity.Set(Resources2.Messages.fxp(), layerNumber);
            // Null constraint descriptions are replaced by a default message, so these string
            // fields are never left unset.
            entity.Set(Resources2.Messages.fxq(), baseConstraintInfo ?? Resources2.Messages.fft());
            entity.Set(Resources2.Messages.fxr(), topConstraintInfo ?? Resources2.Messages.fft());
            // The timestamp uses local time, formatted with a pattern taken from resources.
            entity.Set(Resources2.Messages.fxs(), DateTime.Now.ToString(Resources2.Messages.fxw()));
            entity.Set(Resources2.Messages.fxt(), Resources2.Messages.fxx());

            // SetEntity modifies the wall, so this call needs an open transaction. It replaces any
            // earlier entity of this schema on the same wall.
            finishWall.SetEntity(entity);
        }

        /// <summary>
        /// Получить данные из стены
        /// </summary>
        public static Entity ReadFinishEntity(Wall wall)
        {
            Schema schema = GetOrCreateSchema();
            // When the wall stores no data for this schema, GetEntity returns an entity that is
            // not valid, which is why HasFinishEntity checks IsValid.
            return wall.GetEntity(schema);
        }

        /// <summary>
        /// Проверить, является ли стена созданной отделкой WallFinish
        /// </summary>
        public static bool HasFinishEntity(Wall wall)
        {
            Entity entity = ReadFinishEntity(wall);
            return entity != null && entity.IsValid();
        }
    }
}
