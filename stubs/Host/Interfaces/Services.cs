// Stand-in for the host application's service interfaces (Zenlelio.Micro.Interfaces).
using Zenlelio.Micro.Application;
using Zenlelio.Micro.Document;

namespace Zenlelio.Micro.Interfaces
{
    public interface IApplicationServiceProvider
    {
        T GetService<T>();

        void RegisterService<T>(T service);
    }

    public enum OptionCategory
    {
        General,
        Processing,
        Plugin
    }

    public interface IOptionsService
    {
        T GetValue<T>(OptionCategory category, string key, T defaultValue);

        T GetValue<T>(string key, T defaultValue);

        void SetValue<T>(OptionCategory category, string key, T value);

        void SetValue<T>(string key, T value);
    }

    public interface IDocumentContainerService
    {
        DocumentContainer CurrentDocumentContainer { get; }
    }

    public interface IDocumentService
    {
        DocumentBase CurrentDocument { get; }

        object CurrentDocumentViewer { get; }
    }
}
