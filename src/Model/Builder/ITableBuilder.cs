/*
 * Builds a data table description through one parameterless Build call, so whatever it builds from
 * must already be held by the implementing object.
 */
using VALRELIO.Runtime.Metadata.Model.Table;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Studio.Metadata.Model.Builder;
using System.Data.Common;

namespace VALRELIO.Studio.Metadata.Model.Builder
{
    /// <summary>
    /// 简体table builder
    /// </summary>
    public interface ITableBuilder
    {
        IDataTableInfo Build();      
    }

}
