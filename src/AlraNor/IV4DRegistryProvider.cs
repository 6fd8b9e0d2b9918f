/*
 * Declares lookups for a V4D version and install path.
 */
using System;

namespace Zenlelio.Micro.AlraNor
{
    public interface IV4DRegistryProvider
    {
        Version GetV4DVersion();
        string GetV4DPath();
    }
}
