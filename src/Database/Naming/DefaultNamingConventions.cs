#nullable enable

using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Steps;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calsafen.ETL.Lib.Database.Naming
{
    /// <summary>
    /// SQL Server naming conventions for table and column names
    /// </summary>
    public class DefaultNamingConventions : INamingConventions
    {
        private readonly EtlDefinition _definition;

        private readonly string _tablePrefix;
        private readonly string _interimTablePrefix;
        private readonly string _outputPrefix;
    
        /// <summary>
        /// Interim and output names use the '#' SQL Server temp-table prefix, unless
        /// temporaryInterimTables asks for names of ordinary tables, as direct mode on SQL Server
        /// does: SQL Server keeps '#' tables in tempdb and refuses '#' views.
        /// </summary>
        public DefaultNamingConventions(EtlDefinition definition, bool temporaryInterimTables = false)
        {
            // One eight-character GUID fragment per instance keeps names apart between instances
            // that share a database, e.g. "__etl_temp_3f9a1c2e_".
            var guid = Guid.NewGuid().ToString().Substring(0, 8).ToLower();
            _tablePrefix = "__etl_temp_" + guid + "_";
            
            if (temporaryInterimTables)
            {
                _interimTablePrefix = "__etl_temp_" + guid + "_interim_step_";
                _outputPrefix = "__etl_temp_" + guid + "_output_step_";
            }
            else
            {
                _interimTablePrefix = "#interim_step_" + guid + "_";
                _outputPrefix = "#output_step_" + guid + "_";
            }

            _definition = definition;
        }

        public NamingLogic Logic { get; } = new();

        public string TempColumnPrefix
        {
            // Columns share the plain table prefix, as no separate column prefix exists.
            get { return _tablePrefix; }
        }

        public string TempTablePrefix
        {
            get { return _interimTablePrefix; }
        }

        public string OutputPrefix
        {
            get { return _outputPrefix; }
        }

        public string GetTempTableName(string descriptiveName, bool withRandomSuffix = false)
        {
            // Make sure only allow SQL Server name characters

            descriptiveName = Regex.Replace(descriptiveName, @"[^0-9a-zA-Z_]+", string.Empty);

            // Max 32 characters - keeps the name below the maximum length for SQL Server table name

            if (descriptiveName.Length > 32)
            {
                // Caps the descriptive part at 32 characters; together with the prefix and the
                // optional 9-character suffix the name stays well under SQL Server's 128-character
                // limit.
                descriptiveName = descriptiveName.Substring(0, 32);
            }

            if (withRandomSuffix)
            {
                // A fresh random suffix on each call, so two calls with the same name give
                // different tables.
                return _interimTablePrefix + descriptiveName + "_" + Guid.NewGuid().ToString().Substring(0, 8).ToLowerInvariant();
            }

            return _interimTablePrefix + descriptiveName;
        }

        public string GetTempColumnName(string descriptiveName, bool withRandomSuffix = false)
        {
            // Make sure only allow SQL Server name characters

            descriptiveName = Regex.Replace(descriptiveName, @"[^0-9a-zA-Z_]+", string.Empty);

            // Max 32 characters - keeps the name below the maximum length for SQL Server column name

            if (descriptiveName.Length > 32)
            {
                descriptiveName = descriptiveName.Substring(0, 32);
            }

            if (withRandomSuffix)
            {
                return _tablePrefix + descriptiveName + "_" + Guid.NewGuid().ToString().Substring(0, 8).ToLowerInvariant();
            }

            return _tablePrefix + descriptiveName;
        }

        public string GetSourceTableName(int stepId)
        {
            // Steps that are not ITargetStep, or ids not found, fall back to the step-number name.
            var step = _definition.Steps.FirstOrDefault(s => s.Id == stepId) as ITargetStep;
            if (step != null)
            {
                // An empty target table name is treated as missing here, while GetTargetTableName
                // only checks for null.
                if (!string.IsNullOrEmpty(step.Target?.TableName))
                {
                    return GetTargetTableName(step);
                }
            }

            // We only want to set target data table for source step similarly as set by last "target" step

            return InternalGetTargetTableName(stepId);
        }

        public string GetTargetTableName(IStep step)
        {
            var s = step as ITargetStep;
            
            var tableName = s?.Target?.TableName;
            if (tableName != null)
            {
                // The target table name is used unsanitized after the output prefix.
                return OutputPrefix + tableName;
            }
            else
            {
                return InternalGetTargetTableName(step.Id);
            }
        }

        #region Private

        private string InternalGetTargetTableName(int id)
        {
            // Uses the invariant culture, so the number never picks up culture-specific
            // formatting, e.g. id 12 gives "#interim_step_3f9a1c2e_step12".
            return TempTablePrefix + "step" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        #endregion Private
    }
}
