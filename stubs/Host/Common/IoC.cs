// Stand-in for the host application's IoC container and its plug-in loading.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QUADATO.Harness.Common.Persistence.Reflection;
using QUADATO.Harness.Core.Reflection;

namespace QUADATO.Harness.Common.IoC
{
    public enum LifeDefinition
    {
        Transient,
        Singleton
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class IoCRegisterAttribute : Attribute
    {
        public IoCRegisterAttribute(Type service, LifeDefinition life)
        {
            Service = service;
            Life = life;
        }

        public Type Service { get; }

        public LifeDefinition Life { get; }
    }

    public static class SimpleIoCContainer
    {
        private sealed class Registration
        {
            public LifeDefinition Life;
            public Func<object> Factory;
            public object Instance;
        }

        private static readonly Dictionary<string, Registration> registrations = new Dictionary<string, Registration>();

        private static string Key(Type service, string name)
        {
            return service.AssemblyQualifiedName + "|" + name;
        }

        public static void Register(Type service, LifeDefinition life, Func<object> factory, string name)
        {
            lock (registrations)
            {
                registrations[Key(service, name)] = new Registration { Life = life, Factory = factory };
            }
        }

        public static T GetInstance<T>()
        {
            Registration reg;
            lock (registrations)
            {
                if (!registrations.TryGetValue(Key(typeof(T), null), out reg))
                {
                    throw new InvalidOperationException("No registration for " + typeof(T).FullName);
                }
                if (reg.Life == LifeDefinition.Singleton)
                {
                    return (T)(reg.Instance ?? (reg.Instance = reg.Factory()));
                }
            }
            return (T)reg.Factory();
        }

        public static void LoadPlugin(Assembly asm)
        {
            Type[] types = asm.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToArray();
            foreach (Type type in types)
            {
                foreach (IoCRegisterAttribute attr in type.GetCustomAttributes<IoCRegisterAttribute>(false))
                {
                    Type impl = type;
                    Register(attr.Service, attr.Life, () => Activator.CreateInstance(impl, true), null);
                }
            }
            foreach (Type type in types.Where(t => typeof(IAssemblyInitializer).IsAssignableFrom(t)))
            {
                var init = (IAssemblyInitializer)Activator.CreateInstance(type, true);
                init.RegisterParsers(new ClassSerializationInfoCollection());
                init.RegisterIoC();
            }
        }
    }
}
