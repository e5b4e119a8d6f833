/*
 * Stores flat-file data source settings as named entries in the inherited InternalParamStore and
 * exposes them as typed properties. These settings include the file type, the separator,
 * delete-after-read, the value date source and where the value and value date sit in the file. An
 * abstract base holds what both layouts share, and two sealed subclasses add the
 * character-separated or position-based locators. GetTypedFlatFileDataSource turns a generic
 * DataSource into the subclass matching its SourceType, then uses reflection to copy each writable
 * public instance property that both types have by name.
 */
using System;
using System.Linq;
using System.Reflection;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities.DataSources.FlatFiles
{
    /// <summary>
    /// Shared base for both flat-file layouts; every property here reads and writes the parameter
    /// store rather than a field, so values live only in that store.
    /// </summary>
    public abstract class FlatFileDataSource : InternallyTypedDataSource
    {
        /// <summary>
        /// Keys under which the settings are kept in the parameter store; the subclasses reuse the
        /// separator key and add keys of their own.
        /// </summary>
        public const String DATASOURCE_PARAMETER_NAME__SEPARATOR_CHAR = "Separator";
        public const String DATASOURCE_PARAMETER_NAME__FLAT_FILE_TYPE = "FlatFileType";
        public const String DATASOURCE_PARAMETER_NAME__DELETE_WHEN_READ = "DeleteWhenRead";
        public const String DATASOURCE_PARAMETER_NAME__VALUE_DATE_SOURCE = "ValueDateSrc";

        public const String DATASOURCE_PARAMETER_VALUE__VALUE_DATE_PROPERTY__CREATED = "Created";
        public const String DATASOURCE_PARAMETER_VALUE__VALUE_DATE_PROPERTY__MODIFIED = "Modified";

        public const String DATASOURCE_PARAMETER_VALUE__FLAT_FILE_TYPE__CHAR_SEPARATED = "CharSeparated";
        public const String DATASOURCE_PARAMETER_VALUE__FLAT_FILE_TYPE__POSITION_BASED = "PositionBased";

        /// <summary>
        /// Keys for the row holding the value and the row holding the value date.
        /// </summary>
        public const String DATASOURCE_PARAMETER_NAME__VALUE_ROW_INDEX = "ValueRowIdx";
        public const String DATASOURCE_PARAMETER_NAME__VALUE_DATE_ROW_INDEX = "ValueDateRowIdx";

        /// <summary>
        /// Gets or sets the index of the row which contains the entity value.
        /// </summary>
        public Int32 ValueRowIdx
        {
            // Passes Int32.MinValue as the fallback and unwraps the nullable result, so an unset
            // row index reads back as Int32.MinValue rather than 0.
            get
            {
                return this.InternalParamStore.GetIntParamValue(FlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_ROW_INDEX,
                                                                Int32.MinValue).Value;
            }
            set
            {
                this.InternalParamStore.SetIntParamValue(FlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_ROW_INDEX,
                                                         value);
            }
        }

        /// <summary>
        /// Gets or sets the index of the row which contains the entity value date.
        /// </summary>
        public Int32 ValueDateRowIdx
        {
            // Same fallback as ValueRowIdx: Int32.MinValue marks an unset value date row.
            get
            {
                return this.InternalParamStore.GetIntParamValue(FlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_DATE_ROW_INDEX,
                                                                Int32.MinValue).Value;
            }
            set
            {
                this.InternalParamStore.SetIntParamValue(FlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_DATE_ROW_INDEX,
                                                         value);
            }
        }

        public FlatFileType FileType
        {
            get
            {
                // Reads the stored text with "CharSeparated" as the fallback, then maps it back
                // with Enum.Parse, which is case-sensitive and throws ArgumentException for text
                // that names no FlatFileType member.
                String type = this.InternalParamStore.GetStringParamValue(FlatFileDataSource.DATASOURCE_PARAMETER_NAME__FLAT_FILE_TYPE, FlatFileType.CharSeparated.ToString());
                if (type != null)
                {
                    return (FlatFileType)Enum.Parse(typeof(FlatFileType), type);
                }

                return FlatFileType.CharSeparated;
            }
            set
            {
                // Stores the enum member name, the same form the getter's Enum.Parse expects, so a
                // set value reads back unchanged.
                this.InternalParamStore.SetStringParamValue(FlatFileDataSource.DATASOURCE_PARAMETER_NAME__FLAT_FILE_TYPE, value.ToString());
            }
        }

        public DataSourceValueDateSourceType ValueDateSrc
        {
            get
            {
                // Same pattern as FileType, with FileCreated as the fallback when no value date
                // source is stored.
                String type = this.InternalParamStore.GetStringParamValue(FlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_DATE_SOURCE, DataSourceValueDateSourceType.FileCreated.ToString());
                if (type != null)
                {
                    return (DataSourceValueDateSourceType)Enum.Parse(typeof(DataSourceValueDateSourceType), type);
                }

                return DataSourceValueDateSourceType.FileCreated;
            }
            set
            {
                this.InternalParamStore.SetStringParamValue(FlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_DATE_SOURCE, value.ToString());
            }
        }

        public Boolean DeleteWhenRead
        {
            get
            {
                // The fallback here is null, so an unset DeleteWhenRead has no default: reading it
                // before it has been set throws EntityDataException.
                Boolean? value = this.InternalParamStore
                    .GetBoolParamValue(FlatFileDataSource.DATASOURCE_PARAMETER_NAME__DELETE_WHEN_READ, null);

                if (value != null)
                    return value.Value;

                throw new Exceptions.EntityDataException
                    (String.Format("Missing argument for {0}. Needs a boolean value.",
                        FlatFileDataSource.DATASOURCE_PARAMETER_NAME__DELETE_WHEN_READ));
            }
            set
            {
                this.InternalParamStore.SetBoolParamValue(FlatFileDataSource.DATASOURCE_PARAMETER_NAME__DELETE_WHEN_READ, value);
            }
        }

        /// <summary>
        /// Chooses the subclass from ds.SourceType, then copies shared properties so the typed
        /// object starts with the generic one's settings.
        /// </summary>
        public static FlatFileDataSource GetTypedFlatFileDataSource(DataSource ds)
        {
            FlatFileDataSource retVal = null;
            // Only CharSeparatedFlatFile and PositionBasedFlatFile are mapped; for any other
            // SourceType retVal stays null and the retVal.GetType() call below throws
            // NullReferenceException.
            if (ds.SourceType == DataSourceType.CharSeparatedFlatFile)
            {
                retVal = new CharSeparatedFlatFileDataSource();
            }
            else if (ds.SourceType == DataSourceType.PositionBasedFlatFile)
            {
                retVal = new PositionBasedFlatFileDataSource();
            }

            PropertyInfo[] baseProperties = typeof(DataSource).GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(property => property).ToArray();
            PropertyInfo[] properties = retVal.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(property => property).ToArray();

            // Keeps each DataSource property whose name also appears among the subclass's public
            // properties; a property present only on DataSource is left out and not copied.
            PropertyInfo[] intersection = baseProperties.Where
                (property => property.Name == properties.Where(innerProperty => innerProperty.Name.Equals(property.Name)).Select(innerProperty => innerProperty.Name).FirstOrDefault()).ToArray();

            for (int count = 0; count < intersection.Length; count++)
            {
                Type sourceType = typeof(DataSource);
                Type destinationType = retVal.GetType();

                // Writability is checked on the DataSource property only; the target property is
                // then looked up by the same name on the subclass.
                if (intersection[count].CanWrite)
                {
                    // The value is read from ds and assigned as-is, so a reference-type value ends
                    // up shared by both objects rather than copied.
                    Object value = sourceType.GetProperty(intersection[count].Name).GetValue(ds, null);
                    destinationType.GetProperty(intersection[count].Name).SetValue(retVal, value, null);
                }
            }

            return retVal;
        }
    }

    /// <summary>
    /// Settings for files whose fields are split by a separator; fields are located by index rather
    /// than by character position.
    /// </summary>
    public sealed class CharSeparatedFlatFileDataSource : FlatFileDataSource
    {
        public const String DATASOURCE_PARAMETER_NAME__VALUE_FIELD_INDEX = "ValueFieldIdx";
        public const String DATASOURCE_PARAMETER_NAME__VALUE_DATE_FIELD_INDEX = "ValueDateFieldIdx";

        /// <summary>
        /// Kept under the base's Separator key; null when none is stored.
        /// </summary>
        public String FieldSeparator
        {
            get
            {
                return this.InternalParamStore.GetStringParamValue
                (FlatFileDataSource.DATASOURCE_PARAMETER_NAME__SEPARATOR_CHAR, null);
            }
            set
            {
                this.InternalParamStore.SetStringParamValue
                    (FlatFileDataSource.DATASOURCE_PARAMETER_NAME__SEPARATOR_CHAR, value);
            }
        }

        /// <summary>
        /// The separator as the string array that String.Split takes; null when none is configured.
        /// </summary>
        public String[] GetSeparators()
        {
            // For example, FieldSeparator ";" gives { ";" }, while null or "" gives null; passing
            // null to String.Split(String[], StringSplitOptions) splits on whitespace.
            return String.IsNullOrEmpty(FieldSeparator) ? null : new[] { FieldSeparator };
        }

        /// <summary>
        /// Gets or sets the index (based on one) of the field (or group of fields) which contains the
        /// entity value. The index is based on field separators, and not on the total number of
        /// characters before the value field.
        /// </summary>
        public Int32 ValueFieldIdx
        {
            get
            {
                // An unset field index reads back as Int32.MinValue, the fallback passed to the
                // store.
                return this.InternalParamStore.GetIntParamValue(CharSeparatedFlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_FIELD_INDEX,
                                                                Int32.MinValue).Value;
            }
            set
            {
                this.InternalParamStore.SetIntParamValue(CharSeparatedFlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_FIELD_INDEX,
                                                         value);
            }
        }

        /// <summary>
        /// Gets or sets the index of the field (or group of fields) which contains the
        /// entity value date. The index is based on field separators, and not on the total number of
        /// characters before the value date field.
        /// </summary>
        public Int32 ValueDateFieldIdx
        {
            get
            {
                // Same Int32.MinValue fallback as ValueFieldIdx.
                return this.InternalParamStore.GetIntParamValue(CharSeparatedFlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_DATE_FIELD_INDEX,
                                                                Int32.MinValue).Value;
            }
            set
            {
                this.InternalParamStore.SetIntParamValue(CharSeparatedFlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_DATE_FIELD_INDEX,
                                                         value);
            }
        }
    }

    /// <summary>
    /// Settings for fixed-layout files, where the value and value date are each located by a
    /// 1-based start position and a length.
    /// </summary>
    public sealed class PositionBasedFlatFileDataSource : FlatFileDataSource
    {
        /// <summary>
        /// Store keys for the start and length of the value field and of the value date field.
        /// </summary>
        public const String DATASOURCE_PARAMETER_NAME__VALUE_POSITION_START = "ValuePosStart";
        public const String DATASOURCE_PARAMETER_NAME__VALUE_FIELD_LENGTH = "ValueFieldLength";

        public const String DATASOURCE_PARAMETER_NAME__VALUE_DATE_POSITION_START = "ValueDatePosStart";
        public const String DATASOURCE_PARAMETER_NAME__VALUE_DATE_FIELD_LENGTH = "ValueDateFieldLength";

        /// <summary>
        /// Gets or sets the position (1 for first character, and so on) where the entity
        /// value field or field group is positioned.
        /// </summary>
        public Int32 ValuePosStart
        {
            get
            {
                // Every position and length getter here passes Int32.MinValue as the fallback, so
                // an unset setting reads back as that value.
                return this.InternalParamStore.GetIntParamValue(PositionBasedFlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_POSITION_START,
                    Int32.MinValue).Value;
            }
            set
            {
                this.InternalParamStore.SetIntParamValue
                    (PositionBasedFlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_POSITION_START, value);
            }
        }

        /// <summary>
        /// Gets or sets the length of the entity value field or field group.
        /// </summary>
        public Int32 ValueFieldLength
        {
            get
            {
                return this.InternalParamStore.GetIntParamValue(PositionBasedFlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_FIELD_LENGTH,
                    Int32.MinValue).Value;
            }
            set
            {
                this.InternalParamStore.SetIntParamValue
                    (PositionBasedFlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_FIELD_LENGTH, value);
            }
        }

        /// <summary>
        /// Gets or sets the position (1 for first character, and so on) where the entity
        /// value date field or field group is positioned.
        /// </summary>
        public Int32 ValueDatePosStart
        {
            get
            {
                return this.InternalParamStore.GetIntParamValue(PositionBasedFlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_DATE_POSITION_START,
                    Int32.MinValue).Value;
            }
            set
            {
                this.InternalParamStore.SetIntParamValue
                    (PositionBasedFlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_DATE_POSITION_START, value);
            }
        }

        /// <summary>
        /// Gets or sets the length of the value date field or field group.
        /// </summary>
        public Int32 ValueDateFieldLength
        {
            get
            {
                return this.InternalParamStore.GetIntParamValue(PositionBasedFlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_DATE_FIELD_LENGTH,
                    Int32.MinValue).Value;
            }
            set
            {
                this.InternalParamStore.SetIntParamValue
                    (PositionBasedFlatFileDataSource.DATASOURCE_PARAMETER_NAME__VALUE_DATE_FIELD_LENGTH, value);
            }
        }
    }
}
