/*
 * Checks in a dialog that a fiscalization form on the server and the connected fiscal register are
 * in states that let the registration step go ahead. The constructor and the retry command both
 * call StartAsync, which resets the texts and runs QueryRegisterAsync on a background task. That
 * method reads the form, polls the register, matches the shift state against the form type and,
 * for a Basic form, posts the register's details back to the same URL. A failure ends with Error
 * set; completion sets DialogResult to true, and cancelling sets it to false.
 */
using NLog;
using Melmebex.BusinessLogic.BusinessLogic;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.Core.Models.RemoteCommands.Requests;
using Melmebex.Core.Models.RemoteCommands.Responses;
using System;
using System.Net;
using System.Threading.Tasks;

class QueryRegisterDialogViewModel : DialogWindowBase
{
    #region Description (Заголовок диалога)

    /// <summary>
    /// Default heading text. StartAsync and QueryRegisterAsync replace it with progress text as the
    /// check moves on.
    /// </summary>
    private string _description = "Проверка регистрации ККМ";
    public string Description
    {
        get => _description;
        set
        {
            _description = value;
            RaisePropertyChanged(nameof(Description));
        }
    }

    #endregion Description

    #region Error (Описание ошибки)

    private string _error;
    /// <summary>
    /// Описание текущей ошибки
    /// </summary>
    public string Error
    {
        get => _error;
        set
        {
            _error = value;
            // A non-empty error blanks the description so only the error shows. A null or empty
            // error keeps the current description, so StartAsync's "Запрос данных о ККМ" survives
            // its own Error = string.Empty.
            Description = string.IsNullOrEmpty(_error) ? Description : string.Empty;
            RaisePropertyChanged(nameof(Error));
            // HasError is computed from Error and has no setter, so its change notice has to be
            // raised here.
            RaisePropertyChanged(nameof(HasError));
            RaisePropertyChanged(nameof(Description));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(Error);

    #endregion Error

    #region Прочие поля

    /// <summary>
    /// Логгер класса
    /// </summary>
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Текущий подключенный фискальный регистратор
    /// </summary>
    private readonly IFiscalRegister _register;

    /// <summary>
    /// Id формы фискализации
    /// </summary>
    private readonly string _id;

    #endregion Прочие поля

    #region Конструктор и инициализация

    /// <summary>
    /// Конструктор формы
    /// </summary>
    /// <param name="register">ККМ, которая хранит фискальную информацию</param>
    /// <param name="id">Id формы фискализации</param>
    public QueryRegisterDialogViewModel(IFiscalRegister register, string id)
    {
        _logger.Debug("[QueryRegisterDialogViewModel] Инициализация формы");
        _register = register;
        _id = id;
        // The query starts as soon as the view model is built, and the constructor returns without
        // waiting for it.
        StartAsync();
    }

    #endregion Конструктор и инициализация


    #region Команды

    #region RetryCommand (Команда повтора попытки)

    private RelayCommand _retryCommand;
    /// <summary>
    /// Created on first access. Retrying reruns the same sequence the constructor started.
    /// </summary>
    public RelayCommand RetryCommand => _retryCommand ?? (_retryCommand = new RelayCommand(StartAsync));

    #endregion RetryCommand

    #region CancelCommand (Команда отмены)

    private RelayCommand _cancelCommand;
    public RelayCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(Cancel));

    private void Cancel()
    {
        _logger.Debug("[QueryRegisterDialogViewModel] Закрытие диалогового окна по кнопке Отменить");
        // False marks that the user gave up; every successful path sets true instead.
        DialogResult = false;
    }

    #endregion CancelCommand

    #endregion Команды

    private void StartAsync()
    {
        _logger.Debug("[QueryRegisterDialogViewModel] Запуск асинхронного запроса записи о регистрации ККМ");

        Description = "Запрос данных о ККМ";
        // Clearing the error after setting the description leaves HasError false and keeps the new
        // description.
        Error = string.Empty;
        // The task is not awaited. Exceptions are caught inside QueryRegisterAsync and turned into
        // Error text.
        Task.Factory.StartNew(QueryRegisterAsync);
    }

    private void QueryRegisterAsync()
    {
        BaseCommandResponse response = default;

        try
        {
            // GET of the form, with the form id appended to the fiscalization URL; the HTTP status
            // is returned separately for the null case.
            FiscalizationForm form = Singleton<MelmebexBusinessLogic>.Instance.ApiClient
                .ApiRequest<FiscalizationForm>(Consts.FISCALIZATION_URL + _id, out HttpStatusCode? statusCode);

            _logger.Debug("[QueryRegisterDialogViewModel] Ответ с сервера: " + (form == null ? "форма не найдена" : form.ToJson()));

            if (form == null)
            {
                // Only HTTP 500 gets its own message. Any other null result, including one with no
                // status at all, gets the generic message.
                if (statusCode != null && (int)statusCode == 500)
                {
                    Error = "Внутренняя ошибка сервера";
                    return;
                }

                Error = "При запросе данных во время фискализации произошла ошибка";
                return;
            }

            if (!form.Success)
            {
                Error = string.IsNullOrEmpty(form.Message) ? "Сервер вернул неопознанную ошибку" : form.Message;
                return;
            }

            // These four statuses stop the dialog. Every other status goes on to polling the
            // register.
            if (form.Status == eFiscalizationFormStatus.Undefined || form.Status == eFiscalizationFormStatus.Error
                || form.Status == eFiscalizationFormStatus.Cancel || form.Status == eFiscalizationFormStatus.Registered)
            {
                Error = $"[QueryRegisterDialogViewModel] Сервер вернул ошибочный статус формыё {form.Status.GetDescription()}";
                return;
            }

            Description = "Опрос фискального регистратора";

            var info = _register.GetFnState();

            // The state is unusable if it is null, unsuccessful or has no value, and also when its
            // value is Initialized.
            if (info == null || !info.Success || info.Value == null || info.Value == eFiscalStatus.Initialized)
            {
                // Only the Initialized case gets one recovery attempt: reset the settings, then
                // read the state again. Other failures fall straight through to the second check.
                if (info?.Value == eFiscalStatus.Initialized)
                {
                    var result = _register.ResetSettings();
                    if (result == null || !result.Success)
                    {
                        Error = "Ошибка сброса настроек фискального регистратора";
                        return;
                    }

                    info = _register.GetFnState();
                }

                // Same four conditions, checked again after a possible reset.
                if (info == null || !info.Success || info.Value == null || info.Value == eFiscalStatus.Initialized)
                {
                    Error = "Ошибка опроса состояния фискального регистратора: "
                        + (info?.Value != null ? info.Error : "Фискальный регистратор не сконфигирован");
                    return;
                }
            }

            var shiftState = _register.GetFullInformation().ShiftState;
            // A Registration form needs a closed shift, and any other form type needs an open one.
            // For example, a Registration form with an Opened shift fails with a message naming
            // "открытие смены".
            if (!(shiftState == eShiftState.Closed && form.Type == RegistrationType.Registration
                || shiftState == eShiftState.Opened && form.Type != RegistrationType.Registration))
            {
                Error = $"Попытка выполнить операцию \"{(form.Type == RegistrationType.Registration ? "открытие смены" : "закрытие смены")}\" "
                    + $"в состоянии фискального регистратора \"{info.Value.GetDescription()}\"";

                return;
            }

            // These statuses need no upload, so the dialog completes without posting anything.
            if (form.Status == eFiscalizationFormStatus.Stoped || form.Status == eFiscalizationFormStatus.Executed)
            {
                DialogResult = true;
                return;
            }

            // Only a Basic form sends the register's data to the server.
            if (form.Status == eFiscalizationFormStatus.Basic)
            {
                // The full information is read again, this time with the flag argument true. Its
                // Success flag, serial number and fiscal storage number must all pass before a
                // request is built.
                var fiscalInfo = _register.GetFullInformation(true);

                if (!fiscalInfo.Success)
                {
                    Error = "Ошибка получения информации о фискальном регистраторе: " + fiscalInfo.Error;
                    return;
                }

                if (string.IsNullOrEmpty(fiscalInfo.SerialNumber))
                {
                    Error = "У фискального регистратора не прописан серийный номер";
                    return;
                }

                if (string.IsNullOrEmpty(fiscalInfo.FnNumber))
                {
                    Error = "У фискального регистратора не прописан номер фискального накопителя";
                    return;
                }

                // The bank processing name is passed when one is configured, otherwise null.
                var request = fiscalInfo.GetKKMInfoRequest(null, Singleton<MelmebexBusinessLogic>.Instance.BankProcessing?.Name);
                request.Type = "Базовая конфигурация ККМ";

                // POST goes to the same URL the form was read from.
                response = Singleton<MelmebexBusinessLogic>.Instance.ApiClient
                    .SendPost<KkmInfoRequest, BaseCommandResponse>(Consts.FISCALIZATION_URL + _id, request, out HttpStatusCode postStatusCode);

                if (response == null)
                {
                    Error = "При запросе данных во время фискализации произошла ошибка";
                    return;
                }

                if (!response.Success)
                {
                    Error = string.IsNullOrEmpty(response.Message) ? "Сервер вернул неопознанную ошибку" : "Сервер вернул ошибку: " + response.Message;
                    return;
                }
            }

            // Statuses not handled above also reach this point and complete the dialog without
            // posting.
            DialogResult = true;
        }

        catch (Exception ex)
        {
            // Any exception, including one from a register call, becomes Error text with its
            // message. DialogResult stays unset, so the user can still retry or cancel.
            Error = "[QueryRegisterDialogViewModel.QueryRegisterAsync] ВО время проведения фискализации произошла системная ошибка: " + ex.Message;
        }
    }
}
