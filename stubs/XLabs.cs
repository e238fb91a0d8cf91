// Stand-in for XLabs (not served): the small IoC container and resolver, the device and its display, the media
// picker, the Forms app wrapper and the Forms activity the app derives from.
using System;
using System.Collections.Generic;

namespace XLabs.Ioc
{
	public interface IResolver
	{
		T Resolve<T>() where T : class;
	}

	public interface IDependencyContainer
	{
		IDependencyContainer Register<T>(T instance) where T : class;
		IDependencyContainer Register<T, TImpl>() where T : class where TImpl : class, T, new();
		IDependencyContainer Register<T>(Func<IResolver, T> func) where T : class;
		IResolver GetResolver();
	}

	/// <summary>Registrations by type: an instance, a type made on each resolve, or a function of the resolver.</summary>
	public class SimpleContainer : IDependencyContainer, IResolver
	{
		private readonly Dictionary<Type, Func<object>> mMakers = new Dictionary<Type, Func<object>>();

		public IDependencyContainer Register<T>(T instance) where T : class { mMakers[typeof(T)] = () => instance; return this; }
		public IDependencyContainer Register<T, TImpl>() where T : class where TImpl : class, T, new() { mMakers[typeof(T)] = () => new TImpl(); return this; }
		public IDependencyContainer Register<T>(Func<IResolver, T> func) where T : class { mMakers[typeof(T)] = () => func(this); return this; }
		public IResolver GetResolver() => this;
		public T Resolve<T>() where T : class => mMakers.TryGetValue(typeof(T), out var make) ? (T)make() : null;
	}

	public static class Resolver
	{
		private static IResolver mResolver;
		public static bool IsSet => mResolver != null;
		public static void SetResolver(IResolver resolver) => mResolver = resolver;
		public static T Resolve<T>() where T : class => mResolver?.Resolve<T>();
	}
}

namespace XLabs.Platform.Device
{
	public interface IDisplay
	{
		int Width { get; }
		int Height { get; }
		double Scale { get; }
	}

	public interface IDevice
	{
		IDisplay Display { get; }
		string Name { get; }
	}

	/// <summary>The device's screen in pixels and its density; the host can set them.</summary>
	public class Display : IDisplay
	{
		public int Width { get; set; } = 1080;
		public int Height { get; set; } = 1920;
		public double Scale { get; set; } = 3.0;
	}

	public class AndroidDevice : IDevice
	{
		public static AndroidDevice CurrentDevice { get; } = new AndroidDevice();
		public Display Screen { get; } = new Display();
		public IDisplay Display => Screen;
		public string Name => Android.OS.Build.Model;
	}
}

namespace XLabs.Platform.Services.Media
{
	public interface IMediaPicker { }
	public class MediaPicker : IMediaPicker { }
}

namespace XLabs.Platform.Mvvm
{
	public interface IXFormsApp { }

	public interface IXFormsApp<T> : IXFormsApp
	{
		T AppContext { get; set; }
	}
}

namespace XLabs.Forms
{
	public class XFormsAppDroid : XLabs.Platform.Mvvm.IXFormsApp<XFormsApplicationDroid>
	{
		public XFormsApplicationDroid AppContext { get; set; }
		public bool ServicesInitialized { get; private set; }
		public void Init(XFormsApplicationDroid context, bool initServices = true)
		{
			AppContext = context;
			ServicesInitialized = initServices;
		}
	}

	public class XFormsApplicationDroid : Xamarin.Forms.Platform.Android.FormsApplicationActivity { }
}
