/*
 * Reads the service's "settings" section from the application configuration into typed properties
 * and builds task provider objects from its nested provider list. Custom converters turn attribute
 * strings into LogLevel and TaskProviderType enums and into a string dictionary of provider
 * parameters. TaskProviderElementCollection holds one TaskProviderElement per provider entry,
 * keyed by provider type. Its GetTaskProviders method asks each element for a TaskProviderBase
 * that is bound to the caller's container.
 */
using System.Configuration;
using System;
using PelriRia.ExchangeUtils.MailPrintingLib;
using System.ComponentModel;
using System.Collections.Generic;


namespace PelriRia.ExchangeUtils.MailPrintingService.Configuration
{
    internal class ServiceSettingsSection : ConfigurationSection
    {
        public static readonly string SectionName = "settings";
        public static readonly TimeSpan DefaultTaskExecutionTimeout = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan DefaultServiceRecyclingInterval = TimeSpan.FromDays(1);

        /// <summary>
        /// Returns null when the section is absent, because the "as" cast yields null rather than
        /// throwing.
        /// </summary>
        public static ServiceSettingsSection GetSection()
        {
            return ConfigurationManager.GetSection(SectionName) as ServiceSettingsSection;
        }

        [ConfigurationProperty("ghostLibPath", IsRequired=false, DefaultValue="")]
        public string GhostLibPath 
        {
            get 
            {
                return (string)this["ghostLibPath"];
            }
            set 
            {
                this["ghostLibPath"] = value;
            }
        }

        /// <summary>
        /// The attribute text is parsed by LogLevelConverter, so it must match a LogLevel member
        /// name exactly (Enum.Parse is case-sensitive here).
        /// </summary>
        [ConfigurationProperty("logLevel", IsRequired = true, DefaultValue = LogLevel.None), TypeConverter(typeof(LogLevelConverter))]
        public LogLevel LogLevel
        {
            get
            {
                return (LogLevel)this["logLevel"];
            }
            set
            {
                this["logLevel"] = value;
            }
        }

        [ConfigurationProperty("logPath", IsRequired = false)]
        public string LogPath
        {
            get
            {
                return (string) this["logPath"];
            }
            set
            {
                this["logPath"] = value;
            }
        }

        [ConfigurationProperty("openOfficeBasePath", IsRequired = false)]
        public string OpenOfficeBasePath
        {
            get
            {
                return (string)this["openOfficeBasePath"];
            }
            set
            {
                this["openOfficeBasePath"] = value;
            }
        }

        [ConfigurationProperty("taskInSeparateProcess", IsRequired = false, DefaultValue = false)]
        public bool TaskInSeparateProcess
        {
            get
            {
                return (bool)this["taskInSeparateProcess"];
            }
            set
            {
                this["taskInSeparateProcess"] = value;
            }
        }

        /// <summary>
        /// A missing attribute reads as zero.
        /// </summary>
        [ConfigurationProperty("taskExecTimeout", IsRequired = false, DefaultValue = "00:00:00")]
        [TypeConverter(typeof(TimeSpanConverter))]
        public TimeSpan TaskExecutionTimeout
        {
            get
            {
                return (TimeSpan)this["taskExecTimeout"];
            }
            set
            {
                this["taskExecTimeout"] = value;
            }
        }

        /// <summary>
        /// Maps the nested TaskProviders element, whose child entries are named "TaskProvider" by
        /// the collection's constructor.
        /// </summary>
        [ConfigurationProperty("TaskProviders", IsDefaultCollection = false)]
        public TaskProviderElementCollection TaskProviders
        {
            get
            {
                return (TaskProviderElementCollection)this["TaskProviders"];
            }
        }

        /// <summary>
        /// A missing attribute reads as zero.
        /// </summary>
        [ConfigurationProperty("serviceRecyclingInterval", IsRequired = false, DefaultValue = "00:00:00")]
        [TypeConverter(typeof(TimeSpanConverter))]
        public TimeSpan ServiceRecyclingInterval
        {
            get
            {
                return (TimeSpan)this["serviceRecyclingInterval"];
            }
            set
            {
                this["serviceRecyclingInterval"] = value;
            }
        }
    }

    /// <summary>
    /// Used by the logLevel attribute to move between the enum and its member-name string in both
    /// directions.
    /// </summary>
    internal class LogLevelConverter : ConfigurationConverterBase
    {
        public override bool CanConvertFrom(ITypeDescriptorContext ctx, Type type)
        {
            return (type == typeof(string));
        }

        public override bool CanConvertTo(ITypeDescriptorContext ctx, Type type)
        {
            return (type == typeof(string));
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // An unknown name makes Enum.Parse throw an ArgumentException, and a non-string value
            // makes the cast fail, so a bad attribute stops the section from loading.
            return (LogLevel)Enum.Parse(typeof(LogLevel), (string)value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // Only LogLevel values can be written back, and they are written as their member
            // names.
            if (!(value is LogLevel)) throw new InvalidOperationException("LogLevelConverter: invalid convertion type");
            return ((LogLevel)value).ToString();
        }
    }

    /// <summary>
    /// One configured provider: its kind and a parameter dictionary handed to the concrete
    /// provider's constructor.
    /// </summary>
    internal class TaskProviderElement : ConfigurationElement
    {
        /// <summary>
        /// The type is also the collection key, so GetElementKey identifies each entry by this
        /// value.
        /// </summary>
        [ConfigurationProperty("type", IsKey = true, IsRequired = true)]
        [TypeConverter(typeof(TaskProviderTypeConverter))]
        public TaskProviderType ProviderType
        {
            get { return (TaskProviderType)this["type"]; }
            set { this["type"] = value; }
        }

        /// <summary>
        /// Written as "key=value;key=value" and parsed by StringDictionaryTypeConverter.
        /// </summary>
        [ConfigurationProperty("parameters", IsRequired = true)]
        [TypeConverter(typeof(StringDictionaryTypeConverter))]
        public Dictionary<string, string> Parameters
        {
            get { return (Dictionary<string, string>)this["parameters"]; }
            set { this["parameters"] = value; }
        }

        /// <summary>
        /// Chooses the concrete provider class from ProviderType and passes it the container and
        /// this element's parameters.
        /// </summary>
        public TaskProvider.TaskProviderBase GetTaskProvider(TaskProvider.ITaskProviderContainer container)
        {
            if (container == null) throw new ArgumentNullException("container");
            switch (ProviderType)
            {
                case TaskProviderType.FileTaskProvider:
                    return new TaskProvider.FileTaskProvider(container, this.Parameters);
            }

            // Reached for any TaskProviderType other than FileTaskProvider, since that is the only
            // case the switch handles.
            throw new ArgumentOutOfRangeException();
        }
    }
    
    /// <summary>
    /// Same string/enum scheme as LogLevelConverter, applied to the provider "type" attribute.
    /// </summary>
    internal class TaskProviderTypeConverter : ConfigurationConverterBase
    {
        public override bool CanConvertFrom(ITypeDescriptorContext ctx, Type type)
        {
            return (type == typeof(string));
        }

        public override bool CanConvertTo(ITypeDescriptorContext ctx, Type type)
        {
            return (type == typeof(string));
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            return (TaskProviderType)Enum.Parse(typeof(TaskProviderType), (string)value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (!(value is TaskProviderType)) throw new InvalidOperationException("TaskProviderTypeConverter: invalid convertion type");
            return ((TaskProviderType)value).ToString();
        }
    }

    /// <summary>
    /// Accepts only strings that name a TaskProviderType member and reports anything else as a
    /// ConfigurationErrorsException that carries the rejected value.
    /// </summary>
    internal class TaskProviderTypeValidator : ConfigurationValidatorBase
    {

        public override void Validate(object value)
        {
            try
            {
                // The parsed result is discarded; the call is made only to see whether it throws,
                // and any exception, including a failed cast of a non-string value, is caught
                // below.
                Enum.Parse(typeof(TaskProviderType), (string)value);
            }
            catch
            {
                throw new ConfigurationErrorsException(string.Format("Cannot validate TaskProviderType: {0}", value));
            }
        }

        public override bool CanValidate(Type type)
        {
            // Only TaskProviderType properties are offered to this validator.
            return (type == typeof(TaskProviderType));
        }
    }

    internal class TaskProviderTypeValidatorAttribute : ConfigurationValidatorAttribute
    {
        public override ConfigurationValidatorBase ValidatorInstance
        {
            // Hands out a new validator on each read.
            get { return new TaskProviderTypeValidator(); }
        }
    }

    /// <summary>
    /// Parses "k1=v1;k2=v2" into a Dictionary and writes it back in the same form with a trailing
    /// semicolon.
    /// </summary>
    internal class StringDictionaryTypeConverter : ConfigurationConverterBase
    {
        public override bool CanConvertFrom(ITypeDescriptorContext ctx, Type type)
        {
            return (type == typeof(string));
        }

        public override bool CanConvertTo(ITypeDescriptorContext ctx, Type type)
        {
            return (type == typeof(string));
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            string str = value as string;
            if (str == null) throw new InvalidOperationException("StringDictionaryTypeConverter: Unable convert - invalid source type, or null string");
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Empty pieces are dropped, so a trailing ";" or ";;" is harmless and an empty string
            // gives an empty dictionary.
            string[] strs = str.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in strs)
            {
                // Each piece must split into exactly two tokens. "path=C:\in" gives ["path",
                // "C:\in"]. "a=b=c" gives three tokens and "key=" gives one, so both throw.
                // Because empty tokens are removed, "a==b" still yields ["a", "b"].
                string[] tokens = s.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length != 2) throw new InvalidOperationException("StringDictionaryTypeConverter: invalid source string");
                // The indexer is used instead of Add, so a repeated key keeps its last value. For
                // example, "x=1;x=2" yields x=2.
                result[tokens[0]] = tokens[1];
            }
            return result;
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            Dictionary<string, string> dict = value as Dictionary<string, string>;
            if (dict == null) throw new InvalidOperationException("StringDictionaryTypeConverter: Unable convert - invalid source type, or null dictionary");
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // Keys and values are written as they are, so text that contains ';' or '=' will not
            // parse back to the same dictionary.
            foreach (KeyValuePair<string, string> kvp in dict) builder.AppendFormat("{0}={1};", kvp.Key, kvp.Value);
            return builder.ToString();
        }
    }

    internal class TaskProviderElementCollection : ConfigurationElementCollection
    {
        public TaskProviderElementCollection()
        {
            // Child entries in the config file use the tag "TaskProvider" instead of the default
            // "add".
            AddElementName = "TaskProvider";
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new TaskProviderElement();
        }

        /// <summary>
        /// The provider type serves as the key that identifies each entry in the collection.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((TaskProviderElement)element).ProviderType;
        }

        /// <summary>
        /// Builds the whole list before returning, so an element that fails in GetTaskProvider
        /// aborts the call and no providers are returned.
        /// </summary>
        public IEnumerable<TaskProvider.TaskProviderBase> GetTaskProviders(TaskProvider.ITaskProviderContainer container)
        {
            if(container == null) throw new ArgumentNullException("container");
            List<TaskProvider.TaskProviderBase> providerList = new List<TaskProvider.TaskProviderBase>(); 
            // Enumerates in configuration order, and each element makes its own provider instance
            // with the shared container.
            foreach (object elem in this)
            {
                providerList.Add(((TaskProviderElement)elem).GetTaskProvider(container));
            }
            return providerList;
        }
    }
}
