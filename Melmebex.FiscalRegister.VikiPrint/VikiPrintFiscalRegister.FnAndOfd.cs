/*
 * Implements the fiscal-storage and OFD-exchange operations of the VikiPrint register: reading the
 * storage state, resetting settings and reporting the OFD exchange status. Each public method
 * takes syncLock and connects first only when Settings.ReleaseConnection is set. It then sends
 * commands through connection.Process and checks each reply with ValidateResult, which turns
 * device error codes into text and may send further commands on the same connection. Failures are
 * reported through the result's Error instead of being thrown. When ReleaseConnection is set, the
 * finally block calls connection.CanRead on every exit path, including the early returns.
 */
using System;
using NLog;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.FiscalRegister.VikiPrint.Enums;

namespace Melmebex.FiscalRegister.VikiPrint {
    /// <summary>
    /// Фискальный регистратор Viki Print
    /// </summary>
    public partial class VikiPrintFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister, IDevice, IDisposable { 
        
#region Интерфейс IFiscalRegister

        /// <summary>
        /// Sends numeric-parameter command 9 and returns the parsed Status. On failure it returns
        /// Error, and for the FRErrorFn code it also returns a Value.
        /// </summary>
        public DeviceResult<eFiscalStatus?> GetFnState() {
            var result = new DeviceResult<eFiscalStatus?>();
            lock( syncLock ) {
                logger.Debug( "GetFnState" );
                try {
#region Проверки настроек
                    // Without ReleaseConnection, the code assumes the connection is already open
                    // and does not try to connect here.
                    if( Settings.ReleaseConnection )
                        if( !TryConnect( out string error ) ) {
                            result.Error = error;
                            return result;
                        }
#endregion Проверки настроек
                    string error2 = string.Empty;
                    var response = new FiscalResponse( connection.Process( new NumericParamsCommand( 9, 0, 0 ), false, false, 6 ), 0 );
                    // Both checks are needed because ValidateResult returns true for a failed
                    // frame whose error description is empty; the IsSuccess test catches that
                    // case.
                    if( !ValidateResult( response.Frame, ref error2 ) || !response.Frame.IsSuccess ) {
                        result.Error = error2;
                        // For this error code, callers get ModeInternetNotConfigured together with
                        // the error text, not a null Value.
                        if( response.Frame.ErrorCode == eErrorCode.FRErrorFn )
                            result.Value = eFiscalStatus.ModeInternetNotConfigured;
                        return result;
                    }
                    result.Value = response.Status;
                    logger.Info( string.Format( "GetFnState: {0}", result ) );
                    return result;
                } catch( Exception ex ) {
                    logger.Warn( ex, "" );
                    result.Error = "Ошибка при выполнении команды: " + ex.Message;
                } finally {
                    if( Settings.ReleaseConnection && connection != null )
                        connection.CanRead();
                }
            }
            // Reached only after an exception, with Error set in the catch block.
            return result;
        }

        /// <summary>
        /// Sets the device clock to local time and stops if that fails. It then resets the settings
        /// and checks that the registration number has been cleared.
        /// </summary>
        public BaseDeviceResult ResetSettings() {
            var result = new BaseDeviceResult();
            lock (syncLock) {
                logger.Debug( "ResetSettings" );
                try {
                    #region Проверки настроек
                    if (Settings.ReleaseConnection)
                        if( !TryConnect( out string error ) ) {
                            result.Error = error;
                            return result;
                        }
                    #endregion Проверки настроек
                    string error2 = string.Empty;
                    var response = connection.Process( new SetDateTimeCommand( DateTime.Now ), false, false, 6 );
                    if( !ValidateResult( response, ref error2 ) ) {
                        result.Error = string.Concat("Ошибка при выполнении команды: ", error2);
                        return result;
                    } 
                    // The replies to these two commands are not checked. A failure here shows up
                    // only through the registration-number check below.
                    connection.Process( new PrintCommand( eCommandType.ResetSettings, new byte[0] ), false, false, 6 );
                    connection.Process( new CurrentDateCommand(), false, false, 6 );
                    var reply = new ReplyData( connection.Process( new OptionalValueCommand( StatusCode.RegistrationNumber, null ), false, false, 6 ) );
                    // The reset counts as successful only if the read succeeded and the message is
                    // empty or exactly seventeen '.' characters. Any other text fails the reset.
                    if( !reply.Packet.IsSuccess
                     || ( !string.IsNullOrEmpty( reply.Message ) && reply.Message != new string( '.', 17 ) ) ) {
                        result.Error = ResourceStrings.GetString( 47344 );
                        return result;
                    }

                    logger.Info( string.Format( "ResetSettings: {0}", result ) );
                    return result;
                } catch (Exception ex) {
                    logger.Warn( ex, "" );
                    result.Error = "Ошибка при выполнении команды: " + ex.Message;
                }
                finally {
                    if (Settings.ReleaseConnection && connection != null)
                        connection.CanRead();
                }
            }
            return result;
        }
#endregion Интерфейс IFiscalRegister

    #region Отчеты
    /// <summary> Отчет о состояниях расчетов (отчет о статусе ОФД)
    /// </summary>
    /// <returns></returns>
    public OfdExchangeStatusResult ReportOfdExchangeStatus( ) {
        // The result stays null until a path assigns it, and every return path assigns it first.
        // The logging call runs before the lock is taken.
        OfdExchangeStatusResult result = default;
        logger.Debug( "ReportOfdExchangeStatus" );
        lock( syncLock ) {
            try {
                #region Проверки настроек
                if( Settings.ReleaseConnection )
                    if( !TryConnect( out string connectError ) ) {
                        result = new OfdExchangeStatusResult { Error = connectError };
                        return result;
                    }
                // The status must be readable before any command is sent. The same error variable
                // is then reused by every ValidateResult call below.
                if( !TryReadStatus( out string error ) ) {
                    result = new OfdExchangeStatusResult { Error = error };
                    return result;
                }
                #endregion Проверки настроек

                // A failed text command aborts the whole report.
                var textResponse = connection.Process( new SendTextCommand( null, null, null, null ), false, false, 6 );
                if( !ValidateResult( textResponse, ref error ) ) {
                    result = new OfdExchangeStatusResult { Error = error };
                    return result;
                }
                logger.Info( string.Format( ResourceStrings.GetString( 47580 ), textResponse ) );

                // ValidateResult leaves error unchanged on success, so this carries whatever text
                // error holds at this point.
                result = new OfdExchangeStatusResult { Error = error };
                var dateReply = new ReplyData( connection.Process( new OptionalValueCommand( StatusCode.LastDocumentDate, null ), false, false, 6 ) );
                // A failed date read is not fatal. If the reply has no timestamp, the current
                // local time is used.
                if( ValidateResult( dateReply.Packet, ref error ) )
                    result.FdDate = dateReply.Timestamp ?? DateTime.Now;

                // FdNumber and FiscalSign are filled only from a successful reply; otherwise they
                // keep their default values.
                var record = new ResponseRecord( connection.Process( new StatusRequestCommand(), false, false, 6 ) );
                if( record.Frame.IsSuccess ) {
                    result.FdNumber = record.Reference;
                    result.FiscalSign = record.Description;
                }

                #region Информация об обмене с ОФД
                var unsendResponse = new FiscalResponse( connection.Process( new NumericParamsCommand( 19, 0, 0 ), false, false, 6 ), 0 );
                // If this check fails, the result is replaced, which discards the date and number
                // already gathered.
                if( !ValidateResult( unsendResponse.Frame, ref error ) ) {
                    result = new OfdExchangeStatusResult { Error = error };
                    return result;
                }
                if( unsendResponse.Frame.IsSuccess ) {
                    // The null-conditional reads leave all three unsent-document fields null when
                    // the response has no ShiftDetails.
                    result.FdUnsendFirstNumber = unsendResponse.ShiftDetails?.BackupSize;
                    result.FdUnsendCount = unsendResponse.ShiftDetails?.BackupId;
                    result.FdUnsendFirstAt = unsendResponse.ShiftDetails?.BackupDate;
                }
                #endregion Информация об обмене с ОФД

                // FillResult runs only on the path where every required check passed.
                FillResult( result, false );
                return result;
            } catch( Exception ex ) {
                logger.Warn( ex, "" );
                result = new OfdExchangeStatusResult { Error = "Ошибка при выполнении команды: " + ex.Message };

            } finally {
                if( Settings.ReleaseConnection && connection != null )
                    connection.CanRead();
            }
        }
        return result;
    }

	#endregion Отчеты

#region Вспомогательные методы

    /// <summary>
    /// Returns true at once for a successful message and clears base.Error. Otherwise it builds
    /// error from the error code and returns true only if that text ends up empty. Some branches
    /// send more commands, so callers must already hold syncLock, as every caller here does.
    /// </summary>
    private bool ValidateResult( FiscalMessage message, ref string error ) {
        string fiscalNumber;
        bool result;
        try {
            logger.Debug( string.Format( ResourceStrings.GetString( 46751 ), message ) );
            if( message.IsSuccess ) {
                base.Error = string.Empty;
                return true;
            }
            fiscalNumber = string.Empty;
            switch( message.ErrorCode ) {
                case eErrorCode.InvalidFormat:
                case eErrorCode.InvalidParameter:
                    error = message.ErrorCode.GetDescription();
                    // Format and parameter errors also read the fiscal number, which is appended
                    // to the message below.
                    fiscalNumber = ReadFiscalNumber();
                    break;
                case eErrorCode.FRErrorFn:
                    // A null status report gives a generic suffix; otherwise the suffix describes
                    // the register state through GetStatusMessage.
                    var report = ReadStatus();
                    error = string.Concat( ResourceStrings.GetString( 46915 ),
                        report == null
                            ? ResourceStrings.GetString( 46965 )
                            : string.Concat( ResourceStrings.GetString( 46954 ), GetStatusMessage( report.Info ) ) );
                    break;
                case eErrorCode.OfdExchangeError:
                    // Re-queries command 9 and checks the alert flags. Resource exhaustion is
                    // tested before replace-required, so it takes priority when both flags are
                    // set.
                    var response = new FiscalResponse( connection.Process( new NumericParamsCommand( 9, 0, 0 ), false, false, 6 ), 0 );
                    if( response.Frame.IsSuccess && response.ResultCode.HasValue ) {
                        if( response.ResultCode.Value.HasFlag( FiscalAlert.FnResourceExhausted ) )
                            error = ResourceStrings.GetString( 46769 );
                        else if( response.ResultCode.Value.HasFlag( FiscalAlert.FnReplaceRequired ) )
                            error = ResourceStrings.GetString( 47074 );
                        else
                            error = message.ErrorCode.GetDescription();
                    } else {
                        error = message.ErrorCode.GetDescription();
                    }
                    break;
                default:
                    error = message.ErrorCode.GetDescription();
                    break;
            }
            // When both texts are non-empty, the device is read again for the appended number; the
            // stored fiscalNumber is not reused. If only fiscalNumber has text, it becomes the
            // whole error. Example: an InvalidFormat code with description "D" gives "D", then the
            // separator, then a freshly read number.
            if( !string.IsNullOrEmpty( error ) && !string.IsNullOrEmpty( fiscalNumber ) )
                error = string.Concat( error, ResourceStrings.GetString( 46967 ), ReadFiscalNumber() );
            else
                error = string.IsNullOrEmpty( fiscalNumber ) ? error : fiscalNumber;
            if( !string.IsNullOrEmpty( error ) )
                logger.Warn( string.Concat( ResourceStrings.GetString( 46961 ), error ) );
            // Any non-empty error means failure. A failed frame passes only when its description
            // is empty.
            result = string.IsNullOrEmpty( error );
        } catch( Exception ex ) {
            logger.Warn( ex, ResourceStrings.GetString( 46225 ) );
            // Keeps any error text built before the exception and appends the exception message on
            // a new line.
            if( string.IsNullOrEmpty( error ) )
                error = ex.Message ?? "";
            else
                error = string.Concat( error, Environment.NewLine, ex.Message );
            result = false;
        }
        return result;
    }

    private string GetStatusMessage( Options info ) {
        // Receipt, service-document and report-printing states share one message, meaning a
        // document is in progress. Any state not listed gets a generic text.
        switch( info ) {
            case Options.Idle:
                return ResourceStrings.GetString( 46266 );
            case Options.ShiftOpen:
                return ResourceStrings.GetString( 46321 );
            case Options.ShiftExpired:
                return ResourceStrings.GetString( 46144 );
            case Options.ReceiptOpen:
            case Options.ServiceDocument:
            case Options.ReportPrinting:
                return ResourceStrings.GetString( 46170 );
            case Options.FnError:
                return ResourceStrings.GetString( 46201 );
            case Options.PaperOut:
                return ResourceStrings.GetString( 46502 );
            case Options.CoverOpen:
                return ResourceStrings.GetString( 46531 );
            default:
                return ResourceStrings.GetString( 46348 );
        }
    }

    private string ReadFiscalNumber() {
        logger.Debug( ResourceStrings.GetString( 46384 ) );
        // Sends the read-fiscal-number command with a parameter of 1. It returns the reply value
        // on success and a fixed resource string if the read fails.
        var info = new StatusInfo( connection.Process( new PrintCommand( eCommandType.ReadFiscalNumber, ByteConversionExtensions.IntToBytes( 1, false ) ), false, false, 6 ) );
        if( info.Response.IsSuccess )
            return info.Value;
        return ResourceStrings.GetString( 46412 );
    }

#endregion Вспомогательные методы

	}
}
