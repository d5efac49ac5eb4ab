// Stand-in for the host application's core services: events, settings, property parsing, reflection, utilities.
using System;
using System.Collections.Generic;
using System.Globalization;
using QUADATO.Harness.Common.Persistence.Reflection;
using QUADATO.Harness.MathLib.Utils.Dimensions;

namespace QUADATO.Harness.Core.Events
{
    public enum NamedEvents
    {
        Cancelled
    }

    public class EPEventArg : EventArgs
    {
    }

    public class EventProvider
    {
        private readonly Dictionary<NamedEvents, EventHandler<EPEventArg>> handlers = new Dictionary<NamedEvents, EventHandler<EPEventArg>>();

        private EventProvider()
        {
        }

        public void Register(NamedEvents evt, EventHandler<EPEventArg> handler)
        {
            lock (handlers)
            {
                handlers.TryGetValue(evt, out EventHandler<EPEventArg> h);
                handlers[evt] = h + handler;
            }
        }

        public void DeRegister(NamedEvents evt, EventHandler<EPEventArg> handler)
        {
            lock (handlers)
            {
                if (handlers.TryGetValue(evt, out EventHandler<EPEventArg> h))
                {
                    handlers[evt] = h - handler;
                }
            }
        }

        public void Raise(NamedEvents evt, object sender, EPEventArg e)
        {
            EventHandler<EPEventArg> h;
            lock (handlers)
            {
                handlers.TryGetValue(evt, out h);
            }
            h?.Invoke(sender, e);
        }
    }
}

namespace QUADATO.Harness.Core.Extensions
{
    // Placeholder: src imports this namespace but uses none of its types.
    internal static class ExtensionsPlaceholder
    {
    }
}

namespace QUADATO.Harness.Core.Props
{
    public static class ConvertProp
    {
        // On failure the value stays as it was.
        public static bool ParseSingle(string text, ref float value)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            {
                return false;
            }
            value = parsed;
            return true;
        }
    }
}

namespace QUADATO.Harness.Core.Reflection
{
    public interface IAssemblyInitializer
    {
        void RegisterParsers(ClassSerializationInfoCollection serialization);

        void RegisterIoC();
    }
}

namespace QUADATO.Harness.Core.Settings
{
    public class CommonSettings
    {
        // The host draws on a white background, so colours are inverted both ways by default.
        public bool DXFUseColorInversionIm { get; set; } = true;

        public bool DXFUseColorInversionEx { get; set; } = true;
    }

    public class UnitsSettings
    {
        private const string Millimetre = "mm";

        internal UnitsSettings()
        {
        }

        public Unit GetSystemUnit(UNIT_CLASS unitClass) => unitClass.ToUnitClass().Units[GetDefaultUnit(unitClass)];

        public string GetDefaultUnit(UNIT_CLASS unitClass) => Millimetre;
    }

    public static class Settings
    {
        private static readonly UnitsSettings units = new UnitsSettings();

        public static CommonSettings Common { get; } = new CommonSettings();

        public static UnitsSettings GetUnits() => units;
    }
}

namespace QUADATO.Harness.Core.Utils
{
    public static class Utils
    {
        public static bool ObjectIs<T>(this object obj) => obj is T;

        public static string RoundedValue(double value)
        {
            double rounded = Math.Round(value, 2, MidpointRounding.AwayFromZero);
            return (rounded == 0 ? 0 : rounded).ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
