using System;

namespace DeviceInterfaces
{
    /// <summary>
    /// Код и описание команды ККТ
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal class CommandAttribute : Attribute
    {
        public CommandAttribute(int code, string description)
        {
            Code = code;
            Description = description;
        }

        public int Code { get; }

        public string Description { get; }
    }
}
