// Stand-in for Prism's module and container types (Prism is not served by any registry).
// One container on Microsoft.Extensions.DependencyInjection implements the registry and provider.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Modularity
{
    using Prism.Ioc;

    /// <summary>由宿主加载的模块。</summary>
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}

namespace Prism.Ioc
{
    /// <summary>注册阶段的容器视图。</summary>
    public interface IContainerRegistry
    {
    }

    /// <summary>解析阶段的容器视图。</summary>
    public interface IContainerProvider
    {
        /// <summary>解析服务；未注册时返回 null。</summary>
        T Resolve<T>();
    }

    public interface IContainerExtension : IContainerRegistry, IContainerProvider
    {
    }

    /// <summary>基于 ServiceCollection 的容器：先收集注册，再构建一次 IServiceProvider。</summary>
    public sealed class ServiceCollectionContainer : IContainerExtension
    {
        private IServiceProvider? _provider;

        public IServiceCollection Services { get; } = new ServiceCollection();

        public IServiceProvider Provider =>
            _provider ?? throw new InvalidOperationException("容器尚未构建。");

        public IServiceProvider Build() => _provider = Services.BuildServiceProvider();

        public T Resolve<T>() => (T)Provider.GetService(typeof(T))!;
    }

    public static class ContainerExtensionServiceCollectionExtensions
    {
        /// <summary>把 ServiceCollection 中的全部注册（含 keyed）桥接到容器。</summary>
        public static void Populate(this IContainerExtension container, IServiceCollection services)
        {
            var target = ((ServiceCollectionContainer)container).Services;
            foreach (var descriptor in services)
                target.Add(descriptor);
        }
    }
}
