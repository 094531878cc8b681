using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.DataService;
using System;

namespace VALRELIO.Studio.Metadata.Service
{
    public interface IStudioMetadataConvertService
    {
        String GetProjectPrefixCode(String fullName);
    }
}
