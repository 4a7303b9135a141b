/*
 * Drives a dialog that registers a fiscal register device using a form fetched from a server.
 * GetFiscalizationFormCommand downloads the form by FormId and checks its status, the fiscal
 * storage state and the device identity, and only then sets CanFiscalize. FiscalizationCommand
 * reuses that loaded Form and repeats the device checks. It then closes an open shift, sets the
 * device clock, performs the registration and posts the resulting fiscal data back to the same
 * form URL. Both commands work on a background task and report progress through WriteLog, and
 * OnCompleted clears InProgress when each task ends.
 */
using NLog;
using Melmebex.BusinessLogic.BusinessLogic;
using Melmebex.Cashbox.Converters;
using Melmebex.Cashbox.MVVM.Views.Dialogs;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.Core.Models.RemoteCommands.Responses;
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Models.RemoteCommands.Requests;
using Newtonsoft.Json.Linq;

internal class FiscalizationViewModel : DialogWindowBase
{
    /// <summary>
    /// Every WriteLog line and every command start also goes to this debug log, not only to the
    /// on-screen Log.
    /// </summary>
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    private string _formInfo;
    private string _log;
    private bool _canFiscalize;
    private bool _inProgress;
    private bool _isCompleted;
    private string _fiscalizationResult;
    private RelayCommand _getFiscalizationFormCommand;
    private RelayCommand _fiscalizationCommand;
    private RelayCommand _copyFormIdCommand;
    private RelayCommand _closeCommand;

    /// <summary>
    /// Set by the form-loading task and read by FiscalizationCommand and CheckOptever; it stays
    /// null until a load returns a response.
    /// </summary>
    private FiscalizationForm Form { get; set; }

    /// <summary>
    /// Device that every check and registration step is sent to; assigned once in the constructor.
    /// </summary>
    private IFiscalRegister FR { get; }

    /// <summary>
    /// Appended to Consts.FISCALIZATION_URL both to download the form and to post the registration
    /// result, and copied to the clipboard by CopyFormIdCommand.
    /// </summary>
    public string FormId { get; set; }

    public string FormInfo
    {
        get => _formInfo;
        set
        {
            _formInfo = value;
            RaisePropertyChanged(nameof(FormInfo));
        }
    }

    public string Log
    {
        get => _log;
        set
        {
            _log = value;
            RaisePropertyChanged(nameof(Log));
        }
    }

    /// <summary>
    /// Becomes true only when the loaded form passes every check in GetFiscalizationFormCommand;
    /// nothing in this class sets it back to false.
    /// </summary>
    public bool CanFiscalize
    {
        get => _canFiscalize;
        set
        {
            _canFiscalize = value;
            RaisePropertyChanged(nameof(CanFiscalize));
        }
    }

    /// <summary>
    /// True from command start until OnCompleted runs; CloseCommand uses it to decide whether to
    /// ask before closing.
    /// </summary>
    public bool InProgress
    {
        get => _inProgress;
        set
        {
            _inProgress = value;
            RaisePropertyChanged(nameof(InProgress));
        }
    }

    /// <summary>
    /// Set only after the server accepts the registration result, and becomes the dialog result on
    /// close.
    /// </summary>
    public bool IsCompleted
    {
        get => _isCompleted;
        set
        {
            _isCompleted = value;
            RaisePropertyChanged(nameof(IsCompleted));
        }
    }

    public string FiscalizationResult
    {
        get => _fiscalizationResult;
        set
        {
            _fiscalizationResult = value;
            RaisePropertyChanged(nameof(FiscalizationResult));
        }
    }
    public FiscalizationViewModel(IFiscalRegister fr, string formid)
    {
        FR = fr;
        FormId = formid;
    }

    /// <summary>
    /// Created once on first access; the work runs in a background task, and each failed check
    /// writes a message and returns early, leaving CanFiscalize false.
    /// </summary>
    public RelayCommand GetFiscalizationFormCommand
        => _getFiscalizationFormCommand ??= new RelayCommand(() =>
        {
            logger.Debug($"Started {nameof(GetFiscalizationFormCommand)}");

            InProgress = true;
            Task.Factory.StartNew(() =>
            {
                WriteLog("Загрузка формы фискализации...");
                // The out status lets a missing form (HTTP 404) be reported separately from other
                // failures when the response is null.
                Form = MelmebexBusinessLogic.Instance.ApiClient.ApiRequest<FiscalizationForm>(
                    Consts.FISCALIZATION_URL + FormId, out var status);
                logger.Debug($"{nameof(GetFiscalizationFormCommand)}. " +
                    $"Response: {(Form is null ? "null" : Form.ToJson(false, false, false, true))}");

                if (Form is null)
                {
                    if (status != null && status == HttpStatusCode.NotFound)
                    {
                        WriteLog("Форма фискализации не найдена");
                        return;
                    }

                    WriteLog("Не удалось загрузить форму");
                    return;
                }

                // A response that was received but reports failure shows its own Message when one
                // is present.
                if (!(Form?.Success == true))
                {
                    WriteLog($"Ошибка получения формы фискализации: " +
                        $"{(!string.IsNullOrEmpty(Form?.Message) ? Form?.Message : "Не удалось получить описание ошибки")}");
                    return;
                }

                WriteLog($"Получена форма фискализации");

                // Only a form in Created status can be executed; any other status stops here and
                // shows its description.
                if (Form.Status != eFiscalizationFormStatus.Created)
                {
                    WriteLog($"Форма имеет статус \"{Form.Status.GetDescription()}\", " +
                        $"и не может быть выполнена");
                    return;
                }

                WriteLog("Проверяем состояние ФН...");
                var fnState = FR.GetFnState();

                // Stops when the storage state could not be read, the call reported failure, or no
                // state value came back.
                if (fnState is null || !fnState.Success || fnState.Value is null)
                {
                    WriteLog($"Фискализация не возможна: " +
                        $"{(fnState is not null && fnState.Value != null ? fnState.Error : "Не удалось определить состояние фискального накопителя")}");
                    return;

                }

                // Accepted combinations: a Registration form needs storage in
                // ReadyForFiscalization, any other form type needs FiscalMode. For example, a
                // re-registration form while storage is still ReadyForFiscalization fails both
                // clauses and is rejected.
                if (!(Form.Type == RegistrationType.Registration && fnState.Value == eFiscalStatus.ReadyForFiscalization)
                    && !(Form.Type != RegistrationType.Registration && fnState.Value == eFiscalStatus.FiscalMode))
                {
                    WriteLog($"Формирование неинициализированного ФН может быть выполнено только после закрытия архива, " +
                        $"{((Form.Type != RegistrationType.Registration) ? ", а перерегистрации кассы - после закрытия смены" : "")}. " +
                        $"Текущее состояние - \"{fnState.Value.GetDescription()}\"");
                    return;
                }

                // Runs the same identity and pre-registration checks that FiscalizationCommand
                // repeats just before registering; the returned status is not used here.
                if (!CheckOptever(Form, out var frfullstatus))
                {
                    return;
                }

                WriteLog($"Готово к фискализации");

                // FormInfo is filled only after all checks pass, so the summary appears together
                // with the enabled fiscalize action.
                FormInfo = Form.GetInfo();
                CanFiscalize = true;
            }).ContinueWith(OnCompleted);
        });

    /// <summary>
    /// Depends on Form loaded by GetFiscalizationFormCommand; the steps run in a fixed order and
    /// the first failing step logs its error and ends the task.
    /// </summary>
    public RelayCommand FiscalizationCommand
    {
        get
        {
            return _fiscalizationCommand ??= new RelayCommand(() =>
            {
                logger.Debug($"Started {nameof(FiscalizationCommand)}");

                InProgress = true;
                FiscalizationResult = string.Empty;

                Task.Factory.StartNew(() =>
                {
                    WriteLog("Повторная проверка ККТ...");
                    // Repeated because the device state may have changed since the form was
                    // loaded; frfullstatus also supplies the shift state checked next.
                    if (!CheckOptever(Form, out var frfullstatus))
                    {
                        return;
                    }

                    WriteLog("Проверка состояния смены...");

                    // Any shift state other than Closed triggers a shift close using the form's
                    // cashier name and tax number, with Form.Print passed through.
                    if (frfullstatus.ShiftState != eShiftState.Closed)
                    {
                        WriteLog("Закрытие смены...");

                        var closeShiftResult = FR.CloseShift(Form.Cashier.Name, Form.Cashier.Vatin, Form.Print, null);
                        if (!closeShiftResult.Success)
                        {
                            WriteLog($"Ошибка закрытия смены: {closeShiftResult.Error}");
                            return;

                        }
                    }

                    // For a Registration form on one specific device model, device settings are
                    // reset first; other models and form types skip this step.
                    if (Form.Type == RegistrationType.Registration && FR.ModelName == "FPrint-55")
                    {
                        var resetResult = FR.ResetSettings();
                        if (!resetResult.Success)
                        {
                            WriteLog($"Ошибка очистки настроек ККТ: {resetResult.Error}");
                            return;
                        }
                        WriteLog("ФР очищен");
                    }
                    
                    // The device clock is set to local system time right before the registration
                    // call.
                    var setTimeResult = FR.SetDateTime(DateTime.Now);
                    if (!setTimeResult.Success)
                    {
                        WriteLog($"Ошибка установки даты и времени: {setTimeResult.Error}");
                        return;
                    }

                    WriteLog("Дата и время установлены");

                    WriteLog("Выполнение регистрации...");
                    var rresult = FR.Registration(Form);
                    if (!rresult.Success)
                    {
                        WriteLog($"Ошибка регистрации: {rresult.Error}");
                        return;
                    }

                    WriteLog("Регистрация выполнена успешно");

                    WriteLog($"Данные после фискализации: №ФД {rresult.FdNumber}, ФП {rresult.FdDate}, РФ {rresult.FiscalSign}");

                    WriteLog("Передача ID фискализации в биллинг...");
                    // The registration result becomes the request body, and its Type is set to
                    // "registration" for every form type before posting.
                    BaseFiscalOperationRequest fiscalizationResult = rresult.GetFiscalOperationResultByLiteStatus(null);
                    fiscalizationResult.Type = "registration";
                    BaseCommandResponse resp = MelmebexBusinessLogic.Instance.ApiClient.SendPost<BaseFiscalOperationRequest, 
                        BaseCommandResponse>(Consts.FISCALIZATION_URL + FormId,
                    fiscalizationResult, out var status);
                    // A null response means no usable reply arrived, so only the HTTP status can
                    // be shown.
                    if (resp is null)
                    {
                        WriteLog($"Не удалось получить ответ от сервера\r\nКод ответа: {status}");
                        return;

                    }

                    if (!resp.Success)
                    {
                        // Falls back to the HTTP status when the server reports failure without a
                        // message.
                        WriteLog(string.IsNullOrEmpty(resp.Message) ? $"Не удалось получить ответ от сервера\r\nКод ответа: {status}" :
                            $"Ошибка от сервера: {resp.Message}");
                        return;
                    }

                    WriteLog("ID фискализации передан");

                    // Reached only after every step succeeded; the form type's description forms
                    // the completion text.
                    FiscalizationResult = $"{Form.Type.GetDescription()} завершена!";
                    IsCompleted = true;
                    return;

                }).ContinueWith(OnCompleted);

            });
        }
    }

    /// <summary>
    /// Returns false at the first failed step, having logged why; frstatus is null when FR is null
    /// or the device returned nothing.
    /// </summary>
    private bool CheckOptever(FiscalizationForm form, out FullStatus frstatus)
    {
        WriteLog("Запрос заводского номера и номера ФН ККТ");
        frstatus = FR?.GetFullInformation(true);

        if (frstatus is null)
        {
            WriteLog("Не удалось получить информацию о ФР. См. лог ошибок");
            return false;
        }

        
        if (!frstatus.Success)
        {
            WriteLog("Проверка не возможна: " + frstatus.Error);
            return false;
        }

        // Serial number and storage number are compared for every form type; the registration
        // number below only for forms other than Registration.
        if (form.Device.SerialNumber != frstatus.SerialNumber)
        {
            WriteLog($"ОШИБКА! Не совпадает заводской номер ККТ!" +
                $"По форме: {form.Device.SerialNumber}, по ККТ: {frstatus.SerialNumber}");
            return false;
        }

        WriteLog("Заводской номер совпадает");

        if (form.Device.FnNumber != frstatus.FnNumber)
        {
            WriteLog($"ОШИБКА! Не совпадает рег. номер ККТ по данным ФН!" +
                $"По форме: {form.Device.FnNumber}, по ККТ: {frstatus.FnNumber}");
            return false;
        }

        WriteLog("Рег. номер ККТ по данным ФН совпадает");

        if (form.Type != RegistrationType.Registration)
        {
            if (form.Device.RegistrationNumber != frstatus.RegNumber)
            {
                WriteLog($"ОШИБКА! Не совпадает рег. номер ККТ по данным ФР!" +
                    $"По форме: {form.Device.RegistrationNumber}, по ККТ: {frstatus.RegNumber}");
                return false;
            }
        }

        WriteLog("Выполнение предрегистрационных проверок ККТ...");
        var preRegCheckResult = FR.PreRegistrationChecks(form);
            
        // Any value other than true fails the check, and the result's Error is shown.
        if (preRegCheckResult.Success != true)
        {
            WriteLog(preRegCheckResult.Error);
            return false;
        }

        // On success a non-empty Error is still logged as a notice but does not block
        // registration.
        if (!string.IsNullOrEmpty(preRegCheckResult.Error))
        {
            WriteLog(preRegCheckResult.Error);
        }

        return true;
    }

    public RelayCommand CopyFormIdCommand
        => _copyFormIdCommand ??= new RelayCommand(() =>
        {
            logger.Debug($"Started {nameof(CopyFormIdCommand)}. Source FormId: {FormId}");

            Clipboard.SetText(FormId);
        });

    public RelayCommand CloseCommand
        => _closeCommand ??= new RelayCommand(() =>
        {
            logger.Debug($"Started {nameof(CloseCommand)}. ({nameof(IsCompleted)}: {IsCompleted})");

            //во время выполнения закрытие окна требует подтверждения
            if (InProgress)
            {
                var dlg = new QuestionDialog("Фискализация не выполнена. Вы действительно хотите закрыть окно?", "Внимание");
                bool? res = dlg.ShowDialog();
                // A dismissed dialog (null) counts the same as a negative answer, so the window
                // stays open.
                if (!res.HasValue || !res.Value)
                {
                    return;
                }
            }

            // True only after a completed registration, false in every other case, including
            // closing mid-run.
            DialogResult = IsCompleted;
        });

    /// <summary>
    /// Appends one line per call, so Log keeps the whole history of both commands; it is called
    /// from the background tasks.
    /// </summary>
    private void WriteLog(string text)
    {
        logger.Debug($"FiscalizationVM.{nameof(WriteLog)}. Text: {text}");

        Log += $"{text}{Environment.NewLine}";
    }

    /// <summary>
    /// Attached with ContinueWith, so it runs when the task ends whether it returned early,
    /// finished or threw, clearing InProgress in every case.
    /// </summary>
    private void OnCompleted(Task task)
    {
        InProgress = false;
    }
}
