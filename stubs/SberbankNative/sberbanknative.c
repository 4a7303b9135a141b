/* Stand-in for the Sberbank terminal's native library, which can't be had here: a pinpad with one test card
 * and the terminal's batch, in process. The Sberbank driver loads it through its own loader (NativeLoader,
 * Kernel32Native) and calls the functions below (cdecl) with the AuthAnswer / AuthAnswer6 structures it marshals.
 * Operation types are the driver's NativeLoader.ProcSlot* values, result codes its SberbankWrapper.STS_* values.
 * A payment is approved while the card's funds cover it; a return or annulment needs the RRN of a payment made
 * here with that much left to return; the reports are slips made from the batch, the day end also closes it.
 * The slip (Check) is malloc'ed: the driver frees it through GlobalFree. */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define TTYPE_PAYMENT 1       /* NativeLoader.ProcSlot1 */
#define TTYPE_RETURN 2        /* NativeLoader.ProcSlot2: annulment and return */
#define TTYPE_DAY_END 4       /* NativeLoader.ProcSlot4 */
#define TTYPE_FULL_REPORT 14  /* NativeLoader.ProcSlot14 */
#define TTYPE_SHORT_REPORT 15 /* NativeLoader.ProcSlot15 */
#define STS_WRONG_CMD 2         /* SberbankWrapper.STS_WRONG_CMD */
#define STS_HOST_NADO_SVERKA 25 /* SberbankWrapper.STS_HOST_NADO_SVERKA: the batch is full, a day end is needed */

#define TERMINAL_NUMBER "00951753"
#define CARD_NUMBER "220070******4481"
#define MAX_OPERATIONS 256
#define RRN_LENGTH 12 /* the field's 13th byte is left as it was by Mono's marshaller */

#pragma pack(push, 1)
struct auth_answer {
    int ttype;
    unsigned int amount;
    char rcode[3];
    char amessage[16];
    int ctype;
    char *check;
};

struct auth_answer6 {
    struct auth_answer ans;
    char auth_code[7];
    char card_id[25];
    int error_code;
    char trans_date[20];
    int trans_number;
    char rrn[13];
};
#pragma pack(pop)

struct operation {
    int ttype;
    unsigned int amount;
    unsigned int returned;
    char rrn[13];
    char auth_code[7];
    int number;
};

static struct operation batch[MAX_OPERATIONS];
static int batch_count;
static int operation_number;
static int batch_number = 1;
static int is_open;
static unsigned long long card_funds = 5000000; /* 50 000.00 руб. */

/* Slip text: grows with each line */
struct slip { char *text; size_t length; };

static void slip_line(struct slip *slip, const char *format, ...)
{
    char line[256];
    va_list args;
    va_start(args, format);
    int length = vsnprintf(line, sizeof line, format, args);
    va_end(args);
    slip->text = realloc(slip->text, slip->length + length + 2);
    memcpy(slip->text + slip->length, line, length);
    slip->length += length;
    slip->text[slip->length++] = '\n';
    slip->text[slip->length] = '\0';
}

static void slip_header(struct slip *slip, const char *title, const char *date)
{
    slip_line(slip, "СБЕРБАНК");
    slip_line(slip, "%s", title);
    slip_line(slip, "Терминал: %s", TERMINAL_NUMBER);
    slip_line(slip, "Дата: %s", date);
}

static void now(char *date)
{
    time_t clock = time(NULL);
    strftime(date, 20, "%d.%m.%Y %H:%M:%S", localtime(&clock));
}

static void set_answer(struct auth_answer *ans, const char *rcode, const char *message)
{
    memset(ans->rcode, 0, sizeof ans->rcode);
    memcpy(ans->rcode, rcode, 2);
    memset(ans->amessage, 0, sizeof ans->amessage);
    strncpy(ans->amessage, message, sizeof ans->amessage);
}

static struct operation *find_payment(const char *rrn)
{
    for (int i = 0; i < batch_count; i++)
        if (batch[i].ttype == TTYPE_PAYMENT && strncmp(batch[i].rrn, rrn, RRN_LENGTH) == 0)
            return &batch[i];
    return NULL;
}

/* Terminal number into the caller's buffer */
int terminal_number(char *output)
{
    strcpy(output, TERMINAL_NUMBER);
    is_open = 1;
    return 0;
}

/* Ready state: bit 0 - pinpad connected, bit 1 - session opened by the terminal number request */
unsigned char terminal_state(void)
{
    return is_open ? 3 : 1;
}

void terminal_close(void)
{
    is_open = 0;
}

/* Payment (ProcSlot1) or return/annulment by RRN (ProcSlot2) */
int card_operation(char *unused, struct auth_answer6 *answer)
{
    struct auth_answer *ans = &answer->ans;
    struct slip slip = { NULL, 0 };
    struct operation *payment = NULL;
    char date[20];
    (void)unused;

    if (ans->ttype != TTYPE_PAYMENT && ans->ttype != TTYPE_RETURN)
        return STS_WRONG_CMD;
    if (batch_count == MAX_OPERATIONS)
        return STS_HOST_NADO_SVERKA;
    now(date);
    memcpy(answer->trans_date, date, sizeof answer->trans_date);
    memset(answer->card_id, 0, sizeof answer->card_id);
    strcpy(answer->card_id, CARD_NUMBER);
    memset(answer->auth_code, 0, sizeof answer->auth_code);
    if (ans->ttype == TTYPE_PAYMENT)
        memset(answer->rrn, 0, sizeof answer->rrn);
    answer->trans_number = ++operation_number;
    slip_header(&slip, ans->ttype == TTYPE_PAYMENT ? "ОПЛАТА" : "ВОЗВРАТ", date);
    slip_line(&slip, "Чек: %04d", answer->trans_number);
    slip_line(&slip, "Карта: %s", CARD_NUMBER);
    slip_line(&slip, "Сумма: %u.%02u руб.", ans->amount / 100, ans->amount % 100);

    const char *decline = NULL;
    if (ans->ttype == TTYPE_PAYMENT) {
        if (ans->amount > card_funds)
            answer->error_code = 51, decline = "NO FUNDS";
    } else if ((payment = find_payment(answer->rrn)) == NULL) {
        answer->error_code = 25, decline = "NO ORIGINAL";
    } else if (ans->amount > payment->amount - payment->returned) {
        answer->error_code = 13, decline = "WRONG AMOUNT";
    }
    if (decline != NULL) {
        char rcode[3];
        snprintf(rcode, sizeof rcode, "%02d", answer->error_code);
        set_answer(ans, rcode, decline);
        slip_line(&slip, "ОТКАЗ: %s", decline);
        slip_line(&slip, "Код ответа: %s", rcode);
        ans->check = slip.text;
        return 0;
    }
    answer->error_code = 0;

    struct operation *operation = &batch[batch_count++];
    operation->ttype = ans->ttype;
    operation->amount = ans->amount;
    operation->returned = 0;
    operation->number = answer->trans_number;
    if (payment == NULL) {
        time_t clock = time(NULL);
        strftime(operation->rrn, 7, "%y%m%d", localtime(&clock));
        snprintf(operation->rrn + 6, 7, "%06d", answer->trans_number);
        snprintf(operation->auth_code, 7, "%06u", (answer->trans_number * 7919u + ans->amount) % 1000000u);
        card_funds -= ans->amount;
    } else {
        payment->returned += ans->amount;
        memcpy(operation->rrn, payment->rrn, sizeof operation->rrn);
        memcpy(operation->auth_code, payment->auth_code, sizeof operation->auth_code);
        card_funds += ans->amount;
    }
    memcpy(answer->rrn, operation->rrn, sizeof answer->rrn);
    memcpy(answer->auth_code, operation->auth_code, sizeof answer->auth_code);
    set_answer(ans, "00", "APPROVED");
    slip_line(&slip, "Код авторизации: %s", operation->auth_code);
    slip_line(&slip, "RRN: %s", operation->rrn);
    slip_line(&slip, "ОДОБРЕНО");
    ans->check = slip.text;
    return 0;
}

static int report(struct auth_answer *ans, int detailed, int day_end)
{
    struct slip slip = { NULL, 0 };
    unsigned long long payments = 0, returns = 0;
    int payment_count = 0, return_count = 0;
    char date[20];

    now(date);
    slip_header(&slip, day_end ? "СВЕРКА ИТОГОВ" : detailed ? "ПОЛНЫЙ ОТЧЕТ" : "КРАТКИЙ ОТЧЕТ", date);
    slip_line(&slip, "Пакет: %d", batch_number);
    for (int i = 0; i < batch_count; i++) {
        struct operation *operation = &batch[i];
        if (operation->ttype == TTYPE_PAYMENT) {
            payments += operation->amount;
            payment_count++;
        } else {
            returns += operation->amount;
            return_count++;
        }
        if (detailed)
            slip_line(&slip, "%04d %s %s %u.%02u", operation->number, operation->ttype == TTYPE_PAYMENT ? "ОПЛАТА" : "ВОЗВРАТ",
                      operation->rrn, operation->amount / 100, operation->amount % 100);
    }
    slip_line(&slip, "Оплаты: %d на %llu.%02llu руб.", payment_count, payments / 100, payments % 100);
    slip_line(&slip, "Возвраты: %d на %llu.%02llu руб.", return_count, returns / 100, returns % 100);
    slip_line(&slip, "Итого: %lld.%02lld руб.", (long long)(payments - returns) / 100, (long long)(payments - returns) % 100);
    if (day_end) {
        slip_line(&slip, "ИТОГИ СОВПАЛИ, ПАКЕТ ЗАКРЫТ");
        batch_count = 0;
        batch_number++;
    }
    ans->amount = (unsigned int)(payments - returns);
    set_answer(ans, "00", "REPORT DONE");
    ans->check = slip.text;
    return 0;
}

/* Day end: totals of the batch, then the batch is closed */
int close_batch(struct auth_answer *ans)
{
    return ans->ttype == TTYPE_DAY_END ? report(ans, 0, 1) : STS_WRONG_CMD;
}

/* Report of the open batch: ProcSlot14 with each operation, ProcSlot15 totals only */
int batch_report(struct auth_answer *ans)
{
    if (ans->ttype != TTYPE_FULL_REPORT && ans->ttype != TTYPE_SHORT_REPORT && ans->ttype != TTYPE_DAY_END)
        return STS_WRONG_CMD;
    return report(ans, ans->ttype == TTYPE_FULL_REPORT, 0);
}
