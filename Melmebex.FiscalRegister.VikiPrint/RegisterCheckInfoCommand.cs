/*
 * Builds the data bytes for a start-register-check command from a RegisterCheckInfo. Optional
 * client text fields are encoded in code page 1251 and each ends with FS. They are mixed with two
 * zero integers, a constant text field, the command Id and empty fields. Every field is present
 * whether its value is set or not, so the field positions stay fixed.
 */
using System.Collections.Generic;
using System.Text;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.FiscalRegister.VikiPrint.Enums;
using Melmebex.Core.Models.RemoteCommands;

internal class RegisterCheckInfoCommand : PrintCommand
{
    public RegisterCheckInfoCommand(RegisterCheckInfo registerCheckInfo) : base(eCommandType.StartRegisterCheck, GetData(registerCheckInfo)) { }

    private static byte[] GetData(RegisterCheckInfo registerCheckInfo)
    {
        var result = new List<byte>();

        // Each optional value becomes a lone FS when null or empty, and otherwise its 1251 bytes
        // plus FS. Because of this, the fields can be appended below without adding separators of
        // their own.
        var clientContact = string.IsNullOrEmpty(registerCheckInfo.ClientContact)
            ? new byte[] { SerialConsts.FS }
            : ByteConversionExtensions.AppendByte(Encoding.GetEncoding(1251).GetBytes(registerCheckInfo.ClientContact), SerialConsts.FS);
        var installPlace = string.IsNullOrEmpty(registerCheckInfo.InstallPlace)
            ? new byte[] { SerialConsts.FS }
            : ByteConversionExtensions.AppendByte(Encoding.GetEncoding(1251).GetBytes(registerCheckInfo.InstallPlace), SerialConsts.FS);
        var clientName = string.IsNullOrEmpty(registerCheckInfo.ClientName)
            ? new byte[] { SerialConsts.FS }
            : ByteConversionExtensions.AppendByte(Encoding.GetEncoding(1251).GetBytes(registerCheckInfo.ClientName), SerialConsts.FS);
        var clientInn = string.IsNullOrEmpty(registerCheckInfo.ClientInn)
            ? new byte[] { SerialConsts.FS }
            : ByteConversionExtensions.AppendByte(Encoding.GetEncoding(1251).GetBytes(registerCheckInfo.ClientInn), SerialConsts.FS);

        // A zero integer fills the first field, followed by the client contact.
        result.AddRange(ByteConversionExtensions.IntToBytes(0, false));
        result.Add(SerialConsts.FS);
        result.AddRange(clientContact);
        // A second zero integer comes before the install place.
        result.AddRange(ByteConversionExtensions.IntToBytes(0, false));
        result.Add(SerialConsts.FS);
        result.AddRange(installPlace);
        // These two separators leave two empty fields between the install place and the constant
        // text.
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        result.AddRange(Encoding.GetEncoding(1251).GetBytes("test@test.example"));
        result.Add(SerialConsts.FS);
        // The cast reaches the Id member of RemoteCommand, which is written as its ToString text
        // in code page 1251.
        result.AddRange(Encoding.GetEncoding(1251).GetBytes(((RemoteCommand)registerCheckInfo).Id.ToString()));
        result.Add(SerialConsts.FS);
        result.AddRange(clientName);
        result.AddRange(clientInn);
        // Five empty fields close the payload after the client name and INN.
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        return result.ToArray();
    }
}
