/*
 * Holds the per-workspace chart display settings as one bindable object that protobuf-net can
 * serialize: a temperature unit, 26 series colors, humidity and temperature axis bounds, and a
 * date axis range. Each color appears twice. A WPF Color property raises change notification
 * through Prism's SetProperty, and a uint twin carries the ProtoMember tag and converts to and
 * from the Color through the two static ConvertColor overloads. When data is loaded, each uint
 * setter passes through the matching Color setter, so bound views hear about loaded colors. The
 * axis and date properties write their fields directly and raise no notification.
 */
using System;
using System.Windows.Media;
using ProtoBuf;
using Prism.Mvvm;

namespace Cyviria.MostraLog.Model
{
    /// <summary>
    /// With SkipConstructor set, protobuf-net creates instances without running a constructor, and
    /// so without the field initializers below. Any member absent from the serialized data keeps
    /// its type's default (a Color with all four channels zero, 0.0, DateTime.MinValue, false, or
    /// the enum's zero value) rather than the defaults written here. Only instances made with new
    /// start from those initializers.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    internal sealed class WorkspaceSettings : BindableBase
    {
        // Chart region
        public static readonly Color DefaultChartSeriesColorTemperatureInternal = Color.FromArgb(255, 0, 0, 255);
        /// <summary>
        /// The default palette has three tiers that share one RGB per series. The base colors here
        /// are opaque (alpha 255), the Additional set repeats each RGB at alpha 128, and the Third
        /// set repeats it at alpha 64. In packed form that is a top byte of 0xFF, 0x80 or 0x40.
        /// </summary>
        public static readonly Color DefaultChartSeriesColorTemperatureExternal = Color.FromArgb(255, 0, 0, 139);
        /// <summary>
        /// Imported colors exist only for temperature and humidity and have no Additional or Third
        /// counterparts; dew point has no Imported color, so the tiers hold 10, 8 and 8 colors.
        /// </summary>
        public static readonly Color DefaultChartSeriesColorTemperatureImported = Color.FromArgb(255, 135, 206, 250);
        public static readonly Color DefaultChartSeriesColorHumidityInternal = Color.FromArgb(255, 0, 255, 0);
        public static readonly Color DefaultChartSeriesColorHumidityExternal = Color.FromArgb(255, 0, 139, 0);
        public static readonly Color DefaultChartSeriesColorHumidityImported = Color.FromArgb(255, 144, 238, 144);
        public static readonly Color DefaultChartSeriesColorDewPointInternal = Color.FromArgb(255, 255, 185, 15);
        public static readonly Color DefaultChartSeriesColorDewPointExternal = Color.FromArgb(255, 184, 134, 11);
        /// <summary>
        /// These defaults are named ...Alert but seed the ...ThresholdAlert fields and properties
        /// below; renaming either side needs both kept in step.
        /// </summary>
        public static readonly Color DefaultChartSeriesColorTemperatureAlert = Color.FromArgb(255, 255, 0, 0);
        public static readonly Color DefaultChartSeriesColorHumidityAlert = Color.FromArgb(255, 139, 0, 0);
        /// <summary>
        /// Half-opacity tier: for example, (128, 0, 0, 255) packs through ConvertColor to
        /// 0x800000FF, and unpacking that value restores alpha 128, not an opaque color.
        /// </summary>
        public static readonly Color DefaultChartSeriesColorTemperatureInternalAdditional = Color.FromArgb(128, 0, 0, 255);
        public static readonly Color DefaultChartSeriesColorTemperatureExternalAdditional = Color.FromArgb(128, 0, 0, 139);
        public static readonly Color DefaultChartSeriesColorHumidityInternalAdditional = Color.FromArgb(128, 0, 255, 0);
        public static readonly Color DefaultChartSeriesColorHumidityExternalAdditional = Color.FromArgb(128, 0, 139, 0);
        public static readonly Color DefaultChartSeriesColorDewPointInternalAdditional = Color.FromArgb(128, 255, 185, 15);
        public static readonly Color DefaultChartSeriesColorDewPointExternalAdditional = Color.FromArgb(128, 184, 134, 11);
        public static readonly Color DefaultChartSeriesColorTemperatureAlertAdditional = Color.FromArgb(128, 255, 0, 0);
        public static readonly Color DefaultChartSeriesColorHumidityAlertAdditional = Color.FromArgb(128, 139, 0, 0);
        /// <summary>
        /// Quarter-opacity tier: for example, (64, 0, 0, 255) packs to 0x400000FF.
        /// </summary>
        public static readonly Color DefaultChartSeriesColorTemperatureInternalThird = Color.FromArgb(64, 0, 0, 255);
        public static readonly Color DefaultChartSeriesColorTemperatureExternalThird = Color.FromArgb(64, 0, 0, 139);
        public static readonly Color DefaultChartSeriesColorHumidityInternalThird = Color.FromArgb(64, 0, 255, 0);
        public static readonly Color DefaultChartSeriesColorHumidityExternalThird = Color.FromArgb(64, 0, 139, 0);
        public static readonly Color DefaultChartSeriesColorDewPointInternalThird = Color.FromArgb(64, 255, 185, 15);
        public static readonly Color DefaultChartSeriesColorDewPointExternalThird = Color.FromArgb(64, 184, 134, 11);
        public static readonly Color DefaultChartSeriesColorTemperatureAlertThird = Color.FromArgb(64, 255, 0, 0);
        public static readonly Color DefaultChartSeriesColorHumidityAlertThird = Color.FromArgb(64, 139, 0, 0);

        // Temperature value axis
        [ProtoMember(1)]
        private TemperatureUnit temperatureUnit;

        /// <summary>
        /// Each color field starts from its matching static default, so a newly constructed
        /// instance shows the default palette. The fields themselves carry no ProtoMember tag and
        /// are serialized only through the uint properties.
        /// </summary>
        private Color chartSeriesColorTemperatureInternal = DefaultChartSeriesColorTemperatureInternal;
        private Color chartSeriesColorTemperatureExternal = DefaultChartSeriesColorTemperatureExternal;
        private Color chartSeriesColorTemperatureImported = DefaultChartSeriesColorTemperatureImported;
        private Color chartSeriesColorHumidityInternal = DefaultChartSeriesColorHumidityInternal;
        private Color chartSeriesColorHumidityExternal = DefaultChartSeriesColorHumidityExternal;
        private Color chartSeriesColorHumidityImported = DefaultChartSeriesColorHumidityImported;
        private Color chartSeriesColorDewPointInternal = DefaultChartSeriesColorDewPointInternal;
        private Color chartSeriesColorDewPointExternal = DefaultChartSeriesColorDewPointExternal;
        /// <summary>
        /// The threshold alert fields take the ...Alert defaults, both opaque reds.
        /// </summary>
        private Color chartSeriesColorTemperatureThresholdAlert = DefaultChartSeriesColorTemperatureAlert;
        private Color chartSeriesColorHumidityThresholdAlert = DefaultChartSeriesColorHumidityAlert;

        /// <summary>
        /// Additional-tier fields, initialized from the alpha-128 defaults.
        /// </summary>
        private Color chartSeriesColorTemperatureInternalAdditional = DefaultChartSeriesColorTemperatureInternalAdditional;
        private Color chartSeriesColorTemperatureExternalAdditional = DefaultChartSeriesColorTemperatureExternalAdditional;
        private Color chartSeriesColorHumidityInternalAdditional = DefaultChartSeriesColorHumidityInternalAdditional;
        private Color chartSeriesColorHumidityExternalAdditional = DefaultChartSeriesColorHumidityExternalAdditional;
        private Color chartSeriesColorDewPointInternalAdditional = DefaultChartSeriesColorDewPointInternalAdditional;
        private Color chartSeriesColorDewPointExternalAdditional = DefaultChartSeriesColorDewPointExternalAdditional;
        private Color chartSeriesColorTemperatureThresholdAlertAdditional = DefaultChartSeriesColorTemperatureAlertAdditional;
        private Color chartSeriesColorHumidityThresholdAlertAdditional = DefaultChartSeriesColorHumidityAlertAdditional;

        /// <summary>
        /// Third-tier fields, initialized from the alpha-64 defaults.
        /// </summary>
        private Color chartSeriesColorTemperatureInternalThird = DefaultChartSeriesColorTemperatureInternalThird;
        private Color chartSeriesColorTemperatureExternalThird = DefaultChartSeriesColorTemperatureExternalThird;
        private Color chartSeriesColorHumidityInternalThird = DefaultChartSeriesColorHumidityInternalThird;
        private Color chartSeriesColorHumidityExternalThird = DefaultChartSeriesColorHumidityExternalThird;
        private Color chartSeriesColorDewPointInternalThird = DefaultChartSeriesColorDewPointInternalThird;
        private Color chartSeriesColorDewPointExternalThird = DefaultChartSeriesColorDewPointExternalThird;
        private Color chartSeriesColorTemperatureThresholdAlertThird = DefaultChartSeriesColorTemperatureAlertThird;
        private Color chartSeriesColorHumidityThresholdAlertThird = DefaultChartSeriesColorHumidityAlertThird;

        // Humidity value axes
        private double humidityRelMinAxisValue = 0.0;
        /// <summary>
        /// The relative and absolute humidity axes both default to the range 0 to 100. The setters
        /// further down store whatever double they are given, so keeping min below max is up to the
        /// caller.
        /// </summary>
        private double humidityRelMaxAxisValue = 100.0;
        private double humidityAbsMinAxisValue = 0.0;
        private double humidityAbsMaxAxisValue = 100.0;

        // Temperature value axes
        private double temperatureMinAxisValueCel = -20.0;
        /// <summary>
        /// The Fahrenheit defaults are the Fahrenheit forms of the Celsius ones (F = C × 9/5 + 32):
        /// -20 gives -36 + 32 = -4, and 80 gives 144 + 32 = 176. The two pairs are stored
        /// separately, and setting one never updates the other.
        /// </summary>
        private double temperatureMaxAxisValueCel = 80.0;
        private double temperatureMinAxisValueFah = -4.0;
        private double temperatureMaxAxisValueFah = 176.0;

        // DateTime value axis
        private DateTime dateMinAxisValue = new DateTime(2015, 1, 1);
        /// <summary>
        /// Min and max start equal, so the default range spans no time. dateRangeIsSet starts false
        /// and changes only through its own property; setting the dates never sets it.
        /// </summary>
        private DateTime dateMaxAxisValue = new DateTime(2015, 1, 1);
        private bool dateRangeIsSet = false;

        /// <summary>
        /// Tag 1 sits on the backing field rather than on this property. Deserialization therefore
        /// writes temperatureUnit directly and raises no PropertyChanged, unlike the colors, which
        /// pass through their setters.
        /// </summary>
        public TemperatureUnit TemperatureUnit
        {
            get
            {
                return this.temperatureUnit;
            }

            set
            {
                // SetProperty stores the value and raises PropertyChanged for TemperatureUnit only
                // when the new value differs from the current one.
                this.SetProperty(ref this.temperatureUnit, value);
            }
        }

        /// <summary>
        /// The Color side of the first pair, meant for binding; it has no tag of its own and
        /// reaches serialization through ChartSeriesColorArgbTemperatureInternal.
        /// </summary>
        public Color ChartSeriesColorTemperatureInternal
        {
            get
            {
                return this.chartSeriesColorTemperatureInternal;
            }

            set
            {
                // Equal values are ignored by SetProperty, so assigning the same color again
                // raises no event.
                this.SetProperty(ref this.chartSeriesColorTemperatureInternal, value);
            }
        }

        /// <summary>
        /// Tag 2 carries this color as a packed 0xAARRGGBB uint. Protobuf tags map stored values by
        /// number, so renumbering or reusing 2–38 would send previously serialized values to the
        /// wrong member. Loading a value raises PropertyChanged for the Color property only, never
        /// for this uint property.
        /// </summary>
        [ProtoMember(2)]
        public uint ChartSeriesColorArgbTemperatureInternal
        {
            get
            {
                // Packs the current color on every read; with the default (255, 0, 0, 255) this
                // returns 0xFF0000FF.
                return ConvertColor(this.ChartSeriesColorTemperatureInternal);
            }

            set
            {
                // Assigns the property rather than the field so that unpacked values go through
                // SetProperty and notify bindings.
                this.ChartSeriesColorTemperatureInternal = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorTemperatureExternal
        {
            get
            {
                return this.chartSeriesColorTemperatureExternal;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorTemperatureExternal, value);
            }
        }

        /// <summary>
        /// Tag 3 follows the same pattern; the default (255, 0, 0, 139) packs to 0xFF00008B.
        /// </summary>
        [ProtoMember(3)]
        public uint ChartSeriesColorArgbTemperatureExternal
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorTemperatureExternal);
            }

            set
            {
                // Same route as tag 2: unpack, then the Color setter notifies.
                this.ChartSeriesColorTemperatureExternal = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorTemperatureImported
        {
            get
            {
                return this.chartSeriesColorTemperatureImported;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorTemperatureImported, value);
            }
        }

        /// <summary>
        /// Tag 4; the default (255, 135, 206, 250) packs to 0xFF87CEFA.
        /// </summary>
        [ProtoMember(4)]
        public uint ChartSeriesColorArgbTemperatureImported
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorTemperatureImported);
            }

            set
            {
                this.ChartSeriesColorTemperatureImported = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorHumidityInternal
        {
            get
            {
                return this.chartSeriesColorHumidityInternal;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorHumidityInternal, value);
            }
        }

        /// <summary>
        /// Tag 5; the default (255, 0, 255, 0) packs to 0xFF00FF00.
        /// </summary>
        [ProtoMember(5)]
        public uint ChartSeriesColorArgbHumidityInternal
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorHumidityInternal);
            }

            set
            {
                this.ChartSeriesColorHumidityInternal = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorHumidityExternal
        {
            get
            {
                return this.chartSeriesColorHumidityExternal;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorHumidityExternal, value);
            }
        }

        /// <summary>
        /// Tag 6; the default (255, 0, 139, 0) packs to 0xFF008B00.
        /// </summary>
        [ProtoMember(6)]
        public uint ChartSeriesColorArgbHumidityExternal
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorHumidityExternal);
            }

            set
            {
                this.ChartSeriesColorHumidityExternal = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorHumidityImported
        {
            get
            {
                return this.chartSeriesColorHumidityImported;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorHumidityImported, value);
            }
        }

        /// <summary>
        /// Tag 7; the default (255, 144, 238, 144) packs to 0xFF90EE90.
        /// </summary>
        [ProtoMember(7)]
        public uint ChartSeriesColorArgbHumidityImported
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorHumidityImported);
            }

            set
            {
                this.ChartSeriesColorHumidityImported = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorDewPointInternal
        {
            get
            {
                return this.chartSeriesColorDewPointInternal;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorDewPointInternal, value);
            }
        }

        /// <summary>
        /// Tag 8; the default (255, 255, 185, 15) packs to 0xFFFFB90F.
        /// </summary>
        [ProtoMember(8)]
        public uint ChartSeriesColorArgbDewPointInternal
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorDewPointInternal);
            }

            set
            {
                this.ChartSeriesColorDewPointInternal = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorDewPointExternal
        {
            get
            {
                return this.chartSeriesColorDewPointExternal;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorDewPointExternal, value);
            }
        }

        /// <summary>
        /// Tag 9; the default (255, 184, 134, 11) packs to 0xFFB8860B.
        /// </summary>
        [ProtoMember(9)]
        public uint ChartSeriesColorArgbDewPointExternal
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorDewPointExternal);
            }

            set
            {
                this.ChartSeriesColorDewPointExternal = ConvertColor(value);
            }
        }

        /// <summary>
        /// Alert colors are the only base-tier pair that takes its defaults from constants with a
        /// different name (…Alert rather than …ThresholdAlert).
        /// </summary>
        public Color ChartSeriesColorTemperatureThresholdAlert
        {
            get
            {
                return this.chartSeriesColorTemperatureThresholdAlert;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorTemperatureThresholdAlert, value);
            }
        }

        /// <summary>
        /// Tag 10; the default opaque (255, 255, 0, 0) packs to 0xFFFF0000.
        /// </summary>
        [ProtoMember(10)]
        public uint ChartSeriesColorArgbTemperatureThresholdAlert
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorTemperatureThresholdAlert);
            }

            set
            {
                this.ChartSeriesColorTemperatureThresholdAlert = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorHumidityThresholdAlert
        {
            get
            {
                return this.chartSeriesColorHumidityThresholdAlert;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorHumidityThresholdAlert, value);
            }
        }

        /// <summary>
        /// Tag 11 is the last base-tier tag; the default (255, 139, 0, 0) packs to 0xFF8B0000.
        /// </summary>
        [ProtoMember(11)]
        public uint ChartSeriesColorArgbHumidityThresholdAlert
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorHumidityThresholdAlert);
            }

            set
            {
                this.ChartSeriesColorHumidityThresholdAlert = ConvertColor(value);
            }
        }

        /// <summary>
        /// Start of the Additional tier. Its Color properties work like the base ones, but their
        /// defaults carry alpha 128.
        /// </summary>
        public Color ChartSeriesColorTemperatureInternalAdditional
        {
            get
            {
                return this.chartSeriesColorTemperatureInternalAdditional;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorTemperatureInternalAdditional, value);
            }
        }

        /// <summary>
        /// Tags 12 to 19 hold the Additional tier. Because the alpha byte is packed with the color,
        /// a user-chosen opacity survives the round trip unchanged.
        /// </summary>
        [ProtoMember(12)]
        public uint ChartSeriesColorArgbTemperatureInternalAdditional
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorTemperatureInternalAdditional);
            }

            set
            {
                this.ChartSeriesColorTemperatureInternalAdditional = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorTemperatureExternalAdditional
        {
            get
            {
                return this.chartSeriesColorTemperatureExternalAdditional;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorTemperatureExternalAdditional, value);
            }
        }

        /// <summary>
        /// Tag 13; the default (128, 0, 0, 139) packs to 0x8000008B.
        /// </summary>
        [ProtoMember(13)]
        public uint ChartSeriesColorArgbTemperatureExternalAdditional
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorTemperatureExternalAdditional);
            }

            set
            {
                this.ChartSeriesColorTemperatureExternalAdditional = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorHumidityInternalAdditional
        {
            get
            {
                return this.chartSeriesColorHumidityInternalAdditional;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorHumidityInternalAdditional, value);
            }
        }

        /// <summary>
        /// Tag 14; the default (128, 0, 255, 0) packs to 0x8000FF00.
        /// </summary>
        [ProtoMember(14)]
        public uint ChartSeriesColorArgbHumidityInternalAdditional
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorHumidityInternalAdditional);
            }

            set
            {
                this.ChartSeriesColorHumidityInternalAdditional = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorHumidityExternalAdditional
        {
            get
            {
                return this.chartSeriesColorHumidityExternalAdditional;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorHumidityExternalAdditional, value);
            }
        }

        [ProtoMember(15)]
        public uint ChartSeriesColorArgbHumidityExternalAdditional
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorHumidityExternalAdditional);
            }

            set
            {
                this.ChartSeriesColorHumidityExternalAdditional = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorDewPointInternalAdditional
        {
            get
            {
                return this.chartSeriesColorDewPointInternalAdditional;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorDewPointInternalAdditional, value);
            }
        }

        /// <summary>
        /// Tag 16; the default (128, 255, 185, 15) packs to 0x80FFB90F.
        /// </summary>
        [ProtoMember(16)]
        public uint ChartSeriesColorArgbDewPointInternalAdditional
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorDewPointInternalAdditional);
            }

            set
            {
                this.ChartSeriesColorDewPointInternalAdditional = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorDewPointExternalAdditional
        {
            get
            {
                return this.chartSeriesColorDewPointExternalAdditional;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorDewPointExternalAdditional, value);
            }
        }

        [ProtoMember(17)]
        public uint ChartSeriesColorArgbDewPointExternalAdditional
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorDewPointExternalAdditional);
            }

            set
            {
                this.ChartSeriesColorDewPointExternalAdditional = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorTemperatureThresholdAlertAdditional
        {
            get
            {
                return this.chartSeriesColorTemperatureThresholdAlertAdditional;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorTemperatureThresholdAlertAdditional, value);
            }
        }

        /// <summary>
        /// Tag 18; the default (128, 255, 0, 0) packs to 0x80FF0000.
        /// </summary>
        [ProtoMember(18)]
        public uint ChartSeriesColorArgbTemperatureThresholdAlertAdditional
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorTemperatureThresholdAlertAdditional);
            }

            set
            {
                this.ChartSeriesColorTemperatureThresholdAlertAdditional = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorHumidityThresholdAlertAdditional
        {
            get
            {
                return this.chartSeriesColorHumidityThresholdAlertAdditional;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorHumidityThresholdAlertAdditional, value);
            }
        }

        /// <summary>
        /// Tag 19 ends the Additional tier; the default (128, 139, 0, 0) packs to 0x808B0000.
        /// </summary>
        [ProtoMember(19)]
        public uint ChartSeriesColorArgbHumidityThresholdAlertAdditional
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorHumidityThresholdAlertAdditional);
            }

            set
            {
                this.ChartSeriesColorHumidityThresholdAlertAdditional = ConvertColor(value);
            }
        }

        /// <summary>
        /// Start of the Third tier; its defaults carry alpha 64.
        /// </summary>
        public Color ChartSeriesColorTemperatureInternalThird
        {
            get
            {
                return this.chartSeriesColorTemperatureInternalThird;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorTemperatureInternalThird, value);
            }
        }

        /// <summary>
        /// Tags 20 to 27 hold the Third tier; the default here (64, 0, 0, 255) packs to 0x400000FF.
        /// </summary>
        [ProtoMember(20)]
        public uint ChartSeriesColorArgbTemperatureInternalThird
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorTemperatureInternalThird);
            }

            set
            {
                this.ChartSeriesColorTemperatureInternalThird = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorTemperatureExternalThird
        {
            get
            {
                return this.chartSeriesColorTemperatureExternalThird;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorTemperatureExternalThird, value);
            }
        }

        [ProtoMember(21)]
        public uint ChartSeriesColorArgbTemperatureExternalThird
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorTemperatureExternalThird);
            }

            set
            {
                this.ChartSeriesColorTemperatureExternalThird = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorHumidityInternalThird
        {
            get
            {
                return this.chartSeriesColorHumidityInternalThird;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorHumidityInternalThird, value);
            }
        }

        /// <summary>
        /// Tag 22; the default (64, 0, 255, 0) packs to 0x4000FF00.
        /// </summary>
        [ProtoMember(22)]
        public uint ChartSeriesColorArgbHumidityInternalThird
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorHumidityInternalThird);
            }

            set
            {
                this.ChartSeriesColorHumidityInternalThird = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorHumidityExternalThird
        {
            get
            {
                return this.chartSeriesColorHumidityExternalThird;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorHumidityExternalThird, value);
            }
        }

        [ProtoMember(23)]
        public uint ChartSeriesColorArgbHumidityExternalThird
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorHumidityExternalThird);
            }

            set
            {
                this.ChartSeriesColorHumidityExternalThird = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorDewPointInternalThird
        {
            get
            {
                return this.chartSeriesColorDewPointInternalThird;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorDewPointInternalThird, value);
            }
        }

        /// <summary>
        /// Tag 24; the default (64, 255, 185, 15) packs to 0x40FFB90F.
        /// </summary>
        [ProtoMember(24)]
        public uint ChartSeriesColorArgbDewPointInternalThird
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorDewPointInternalThird);
            }

            set
            {
                this.ChartSeriesColorDewPointInternalThird = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorDewPointExternalThird
        {
            get
            {
                return this.chartSeriesColorDewPointExternalThird;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorDewPointExternalThird, value);
            }
        }

        [ProtoMember(25)]
        public uint ChartSeriesColorArgbDewPointExternalThird
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorDewPointExternalThird);
            }

            set
            {
                this.ChartSeriesColorDewPointExternalThird = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorTemperatureThresholdAlertThird
        {
            get
            {
                return this.chartSeriesColorTemperatureThresholdAlertThird;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorTemperatureThresholdAlertThird, value);
            }
        }

        /// <summary>
        /// Tag 26; the default (64, 255, 0, 0) packs to 0x40FF0000.
        /// </summary>
        [ProtoMember(26)]
        public uint ChartSeriesColorArgbTemperatureThresholdAlertThird
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorTemperatureThresholdAlertThird);
            }

            set
            {
                this.ChartSeriesColorTemperatureThresholdAlertThird = ConvertColor(value);
            }
        }

        public Color ChartSeriesColorHumidityThresholdAlertThird
        {
            get
            {
                return this.chartSeriesColorHumidityThresholdAlertThird;
            }

            set
            {
                this.SetProperty(ref this.chartSeriesColorHumidityThresholdAlertThird, value);
            }
        }

        /// <summary>
        /// Tag 27 is the last color tag; the default (64, 139, 0, 0) packs to 0x408B0000.
        /// </summary>
        [ProtoMember(27)]
        public uint ChartSeriesColorArgbHumidityThresholdAlertThird
        {
            get
            {
                return ConvertColor(this.ChartSeriesColorHumidityThresholdAlertThird);
            }

            set
            {
                this.ChartSeriesColorHumidityThresholdAlertThird = ConvertColor(value);
            }
        }

        /// <summary>
        /// Tags 28 to 38 are plain properties that protobuf-net serializes by their own types, with
        /// no packing step. Their setters assign the field directly and raise no PropertyChanged,
        /// unlike every color property.
        /// </summary>
        [ProtoMember(28)]
        public double HumidityRelMinAxisValue
        {
            get
            {
                return this.humidityRelMinAxisValue;
            }

            set
            {
                // Accepts any double as given, including NaN, infinity or a value above the
                // matching max.
                this.humidityRelMinAxisValue = value;
            }
        }

        [ProtoMember(29)]
        public double HumidityRelMaxAxisValue
        {
            get
            {
                return this.humidityRelMaxAxisValue;
            }

            set
            {
                this.humidityRelMaxAxisValue = value;
            }
        }

        /// <summary>
        /// Absolute humidity has its own pair of bounds; they share the 0 to 100 default with the
        /// relative axis but are stored and serialized separately.
        /// </summary>
        [ProtoMember(30)]
        public double HumidityAbsMinAxisValue
        {
            get
            {
                return this.humidityAbsMinAxisValue;
            }

            set
            {
                this.humidityAbsMinAxisValue = value;
            }
        }

        [ProtoMember(31)]
        public double HumidityAbsMaxAxisValue
        {
            get
            {
                return this.humidityAbsMaxAxisValue;
            }

            set
            {
                this.humidityAbsMaxAxisValue = value;
            }
        }

        /// <summary>
        /// Celsius bounds, tags 32 and 33, defaulting to -20 and 80.
        /// </summary>
        [ProtoMember(32)]
        public double TemperatureMinAxisValueCel
        {
            get
            {
                return this.temperatureMinAxisValueCel;
            }

            set
            {
                this.temperatureMinAxisValueCel = value;
            }
        }

        [ProtoMember(33)]
        public double TemperatureMaxAxisValueCel
        {
            get
            {
                return this.temperatureMaxAxisValueCel;
            }

            set
            {
                this.temperatureMaxAxisValueCel = value;
            }
        }

        /// <summary>
        /// Fahrenheit bounds, tags 34 and 35. They are kept apart from the Celsius pair, so
        /// changing one unit's axis leaves the other unit's axis as it was.
        /// </summary>
        [ProtoMember(34)]
        public double TemperatureMinAxisValueFah
        {
            get
            {
                return this.temperatureMinAxisValueFah;
            }

            set
            {
                this.temperatureMinAxisValueFah = value;
            }
        }

        [ProtoMember(35)]
        public double TemperatureMaxAxisValueFah
        {
            get
            {
                return this.temperatureMaxAxisValueFah;
            }

            set
            {
                this.temperatureMaxAxisValueFah = value;
            }
        }

        /// <summary>
        /// Tags 36 and 37 hold the date axis ends; both default to the same date, so the stored
        /// range is empty until set.
        /// </summary>
        [ProtoMember(36)]
        public DateTime DateMinAxisValue
        {
            get
            {
                return this.dateMinAxisValue;
            }

            set
            {
                this.dateMinAxisValue = value;
            }
        }

        [ProtoMember(37)]
        public DateTime DateMaxAxisValue
        {
            get
            {
                return this.dateMaxAxisValue;
            }

            set
            {
                this.dateMaxAxisValue = value;
            }
        }

        /// <summary>
        /// Tag 38 is a separate flag; setting DateMinAxisValue or DateMaxAxisValue leaves it
        /// untouched, so code that assigns a range must set this too for it to read true.
        /// </summary>
        [ProtoMember(38)]
        public bool DateRangeIsSet
        {
            get
            {
                return this.dateRangeIsSet;
            }

            set
            {
                this.dateRangeIsSet = value;
            }
        }

        /// <summary>
        /// Calling this constructor runs the field initializers above. Deserialization skips it
        /// because of SkipConstructor, so members missing from loaded data keep type defaults
        /// instead.
        /// </summary>
        public WorkspaceSettings()
        {
        }

        /// <summary>
        /// Packs the four 8-bit channels into one uint as 0xAARRGGBB: alpha in bits 24–31, red in
        /// 16–23, green in 8–15 and blue in 0–7. For example, (A = 128, R = 255, G = 185, B = 15)
        /// gives 0x80FFB90F.
        /// </summary>
        public static uint ConvertColor( Color color )
        {
            // Each channel is cast to uint before shifting, and shifts bind tighter than |. The
            // four channels therefore land in separate bytes, and OR-ing them cannot carry between
            // them.
            return ( ( uint ) color.A ) << 24 |
                   ( ( uint ) color.R ) << 16 |
                   ( ( uint ) color.G ) << 8 |
                   ( color.B );
        }

        /// <summary>
        /// Reverses the packing: each channel is shifted down to the low byte and masked to 8 bits.
        /// For example, 0xFF87CEFA gives A = 255, R = 135, G = 206, B = 250. Every uint maps to a
        /// color whose channels pack back to that same uint, so values survive a save and load
        /// unchanged.
        /// </summary>
        public static Color ConvertColor( uint color )
        {
            // FromArgb takes its channels in alpha, red, green, blue order, matching the byte
            // order of the packed value from high to low.
            return Color.FromArgb( ( byte ) ( ( color >> 24 ) & 0xFF ), ( byte ) ( ( color >> 16 ) & 0xFF ), ( byte ) ( ( color >> 8 ) & 0xFF ), ( byte ) ( color & 0xFF ) );
        }
    }
}
