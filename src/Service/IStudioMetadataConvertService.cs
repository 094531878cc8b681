/*
 * Returns the project prefix code for a metadata full name.
 */
using VALRELIO.Runtime.Metadata.Model;
using System;

namespace VALRELIO.Studio.Metadata.Service
{
    public interface IStudioMetadataConvertService
    {
        String GetProjectPrefixCode(String fullName);
    }
}
