/*
 * Declares lookups for a V4D install path, a V4D version and a Zen address.
 */
using System;

namespace Zenlelio.Micro.AlraNor
{
    public interface IV4DConfigProvider
    {
        string GetV4DPath();
        Version GetV4DVersion();
        string GetZenAddress();
    }
}
