/*
 * Translates fixed English interface phrases by looking the English text itself up in one table,
 * and gives the matching text direction. Both methods take the language as object so a session
 * value can be passed unchanged, even when it is missing, and both apply the same exact test for
 * "ar". A phrase that is not in the table is shown in English, so adding a view string needs only
 * a new entry here.
 */
using System;
using System.Collections.Generic;

namespace Dorrabex.QMagic.WebTerminal.Helpers
{
    // Görünümlerin sabit kelimeleri: Session["MagicLanguage"] "ar" ise Arapçası ve sağdan sola,
    // değilse İngilizcesi.
    public static class LanguageHelper
    {
        /// <summary>
        /// Keys compare without regard to case, so "sign in" finds the "Sign in" entry. The
        /// initializer calls Add, so a new key equal to an existing one in any casing throws when
        /// the class is first used, surfacing as a TypeInitializationException.
        /// </summary>
        static readonly Dictionary<string, string> Arabic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Sign in", "تسجيل الدخول" },
            { "Sign in as", "تسجيل الدخول باسم" },
            { "Sign out", "تسجيل الخروج" },
            { "Wrong user name or password.", "اسم المستخدم أو كلمة المرور غير صحيحة." },
            { "This user is deleted.", "هذا المستخدم محذوف." },
            { "The licence has expired.", "انتهت صلاحية الترخيص." },
            { "The licence is not valid for this system.", "الترخيص غير صالح لهذا النظام." },
            { "No licence is installed.", "لا يوجد ترخيص مثبت." },
            { "This PC is not registered as a terminal.", "هذا الحاسوب غير مسجل كطرفية." },
            { "The terminal page could not be opened.", "تعذر فتح صفحة الطرفية." },
            { "Error", "خطأ" },
            { "Domain account", "حساب النطاق" },
            { "Remember me", "تذكرني" },
            { "User name", "اسم المستخدم" },
            { "Password", "كلمة المرور" },
            { "Language", "اللغة" },
            { "PIN", "الرقم السري" },
            { "Name", "الاسم" },
            { "Register", "تسجيل" },
            { "The domain account is registered as a terminal user.", "تم تسجيل حساب النطاق كمستخدم للطرفية." },
            { "The account is already registered, or there is no terminal role to give it.", "الحساب مسجل من قبل، أو لا يوجد دور طرفية لمنحه." },
            { "The account could not be registered: only the account signed in on this PC may register itself.", "تعذر تسجيل الحساب: لا يسجل نفسه إلا الحساب الذي دخل على هذا الحاسوب." },
            { "This account is not a terminal user yet. Register it with a PIN:", "هذا الحساب ليس مستخدمًا للطرفية بعد. سجله برقم سري:" },
            { "Terminal", "الطرفية" },
            { "Other terminals", "الطرفيات الأخرى" },
            { "User", "المستخدم" },
            { "Ticket", "التذكرة" },
            { "Issue a ticket", "إصدار تذكرة" },
            { "Issue a ticket for this customer", "إصدار تذكرة لهذا العميل" },
            { "is not issuing tickets now.", "لا تصدر تذاكر الآن." },
            { "Next call", "النداء التالي" },
            { "No ticket is waiting.", "لا توجد تذكرة في الانتظار." },
            { "Waiting list", "قائمة الانتظار" },
            { "Waiting", "في الانتظار" },
            { "Waiting in this segment", "المنتظرون في هذه الفئة" },
            { "Served", "تمت خدمتهم" },
            { "Served today", "تمت خدمتهم اليوم" },
            { "Service", "الخدمة" },
            { "Services", "الخدمات" },
            { "Segment", "الفئة" },
            { "Macro segments", "فئات الماكرو" },
            { "branch", "الفرع" },
            { "Printed", "طُبعت" },
            { "called", "نوديت" },
            { "ended", "انتهت" },
            { "No show", "لم يحضر" },
            { "Close", "إغلاق" },
            { "Call", "نداء" },
            { "Park", "تعليق" },
            { "Parked", "عُلقت" },
            { "Parked tickets", "التذاكر المعلقة" },
            { "Ticket parked.", "تم تعليق التذكرة." },
            { "The ticket could not be parked.", "تعذر تعليق التذكرة." },
            { "Called back from park", "أعيد نداؤها من التعليق" },
            { "saved", "محفوظ" },
            { "Transfer", "تحويل" },
            { "Transfers", "التحويلات" },
            { "Transfer to a service", "التحويل إلى خدمة" },
            { "The ticket is transferred.", "تم تحويل التذكرة." },
            { "The ticket could not be transferred.", "تعذر تحويل التذكرة." },
            { "Information", "معلومات" },
            { "More information", "مزيد من المعلومات" },
            { "Note", "ملاحظة" },
            { "Save note", "حفظ الملاحظة" },
            { "The note is saved.", "تم حفظ الملاحظة." },
            { "Customer", "العميل" },
            { "Customers", "العملاء" },
            { "Find customer", "البحث عن عميل" },
            { "Find", "بحث" },
            { "No customer is attached.", "لا يوجد عميل مرتبط." },
            { "Attach to the ticket", "ربط بالتذكرة" },
            { "The customer is attached to the ticket.", "تم ربط العميل بالتذكرة." },
            { "ID", "رقم الهوية" },
            { "Phone", "الهاتف" },
            { "Change phone", "تغيير الهاتف" },
            { "Save and send the ticket by SMS", "حفظ وإرسال التذكرة برسالة نصية" },
            { "The phone number is saved.", "تم حفظ رقم الهاتف." }
        };

        /// <summary>
        /// Returns English unchanged unless the language is exactly the string "ar" and the phrase
        /// is in the table; "AR", null or a non-string value fall through. Word("ar", "Sign in")
        /// gives the Arabic entry, and Word("ar", "Hello") gives "Hello". English must not be null
        /// when the language is "ar", since TryGetValue throws on a null key; for any other
        /// language the &amp;&amp; skips the lookup.
        /// </summary>
        public static string Word(object Language, string English)
        {
            string Text;
            return Language as string == "ar" && Arabic.TryGetValue(English, out Text) ? Text : English;
        }

        /// <summary>
        /// Uses the same "ar" test as Word, so a page is right-to-left for Arabic even where a
        /// phrase falls back to English.
        /// </summary>
        public static string Direction(object Language)
        {
            return Language as string == "ar" ? "rtl" : "ltr";
        }
    }
}
