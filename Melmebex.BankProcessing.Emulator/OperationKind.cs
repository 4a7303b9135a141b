namespace Melmebex.BankProcessing.Emulator
{
  /// <summary>
  /// Вид операции эмулятора (определяет заголовок и содержимое слипа)
  /// </summary>
  internal enum OperationKind
  {
    Success,
    Service,
    Cancel,
    Refund,
    RefundService,
    Report,
    ReportDetail,
    ReportFull
  }
}
