/*
 * Holds the built-in chart-of-accounts template as static data: five root codes mapped to account
 * types, three contra codes, and 87 rows listed with each parent before its children. Codes nest
 * by prefix at lengths of 1, 2, 3, 5 and 7 digits, so 1110101 sits under 11101, which sits under
 * 111, 11 and 1. Each root code is the first digit of its branch. Every root code and contra code
 * names a row in Rows. The readonly fields fix only the list references, so entries changed at run
 * time would be seen by every later reader.
 */
using System.Collections.Generic;

namespace RenneVel.GeneralLedger.ChartOfAccountsImport;

/// <summary>
/// One row of the built-in chart-of-accounts template. <c>Identifier</c>, when set, is the
/// token that marks the account for a posting role.
/// </summary>
public sealed record CoaTemplateRow(
    string Code,
    string ArabicName,
    string EnglishName,
    bool IsPostable,
    string Identifier)
{
    /// <summary>
    /// OldCode is not a positional parameter, so it can only be set in an object initializer or a
    /// with expression, e.g. new CoaTemplateRow("1", "الأصول", "Assets", false, null) { OldCode =
    /// "X" }. No row in CoaTemplateCatalog.Rows sets it, so it is null throughout the built-in
    /// template. As a record member it takes part in equality, so two rows that differ only in
    /// OldCode are not equal.
    /// </summary>
    public string OldCode { get; init; }
}

/// <summary>
/// The built-in chart-of-accounts template: its root codes, its contra codes and its rows,
/// each with an Arabic and an English name.
/// </summary>
public static class CoaTemplateCatalog
{
    // Root codes and their account types.
    public static readonly List<CoaRootMappingInput> Roots = new()
    {
        new CoaRootMappingInput { Code = "1", AccountType = AccountTypeEnum.Asset },
        new CoaRootMappingInput { Code = "2", AccountType = AccountTypeEnum.Liability },
        new CoaRootMappingInput { Code = "3", AccountType = AccountTypeEnum.Equity },
        new CoaRootMappingInput { Code = "4", AccountType = AccountTypeEnum.Revenue },
        new CoaRootMappingInput { Code = "5", AccountType = AccountTypeEnum.Expense },
    };

    /// <summary>
    /// Codes of the contra accounts in the template.
    /// </summary>
    public static readonly List<string> ContraCodes = new() { "11102", "12203", "42" };

    /// <summary>
    /// Postability and Identifier vary independently. 33 rows carry an identifier, each token used
    /// once. Eight of those, such as 12201 PatientAccount, 12302 CashBankAccount and 124
    /// BranchAccount, are non-postable, while some postable leaves such as 53103 carry none. Among
    /// the contra codes, 11102 and 42 are non-postable group rows and 12203 is a postable leaf. New
    /// rows keep these patterns only if each parent code appears earlier and each identifier token
    /// stays unique.
    /// </summary>
    public static readonly List<CoaTemplateRow> Rows = new()
    {
        // 0 — الأصول (Assets)
        new CoaTemplateRow("1", "الأصول", "Assets", false, null),
        // 1 — الأصول غير المتداولة (Non-current assets)
        new CoaTemplateRow("11", "الأصول غير المتداولة", "Non-current assets", false, null),
        // 2 — الأصول الثابتة (Property, plant and equipment)
        new CoaTemplateRow("111", "الأصول الثابتة", "Property, plant and equipment", false, null),
        // 3 — الأصول الثابتة بالتكلفة (Fixed assets at cost)
        new CoaTemplateRow("11101", "الأصول الثابتة بالتكلفة", "Fixed assets at cost", false, null),
        // 4 — أثاث وتجهيزات
        new CoaTemplateRow("1110101", "أثاث وتجهيزات", "Furniture and fixtures", true, null),
        // 5 — أجهزة طبية
        new CoaTemplateRow("1110102", "أجهزة طبية", "Medical equipment", true, null),
        // 6 — حاسبات وتقنية معلومات
        new CoaTemplateRow("1110103", "حاسبات وتقنية معلومات", "Computers and IT equipment", true, null),
        // 7 — أصول ثابتة غير مصنفة
        new CoaTemplateRow("1110104", "أصول ثابتة غير مصنفة", "Fixed assets — uncategorised", true, "FixedAssets"),
        // 8 — مجمع إهلاك الأصول الثابتة (Accumulated depreciation)
        new CoaTemplateRow("11102", "مجمع إهلاك الأصول الثابتة", "Accumulated depreciation", false, null),
        // 9 — مجمع إهلاك أثاث وتجهيزات
        new CoaTemplateRow("1110201", "مجمع إهلاك أثاث وتجهيزات", "Accumulated depreciation — furniture", true, null),
        // 10 — مجمع إهلاك أجهزة طبية
        new CoaTemplateRow("1110202", "مجمع إهلاك أجهزة طبية", "Accumulated depreciation — medical equipment", true, null),
        // 11 — مجمع إهلاك حاسبات
        new CoaTemplateRow("1110203", "مجمع إهلاك حاسبات", "Accumulated depreciation — computers", true, null),
        // 12 — مجمع إهلاك غير مصنف
        new CoaTemplateRow("1110204", "مجمع إهلاك غير مصنف", "Accumulated depreciation — uncategorised", true, "AccumulatedDepreciation"),
        // 13 — الأصول المتداولة (Current assets)
        new CoaTemplateRow("12", "الأصول المتداولة", "Current assets", false, null),
        // 14 — المخزون (Inventory)
        new CoaTemplateRow("121", "المخزون", "Inventory", false, null),
        // 15 — مخزون المستلزمات الطبية
        new CoaTemplateRow("12101", "مخزون المستلزمات الطبية", "Medical supplies inventory", true, null),
        // 16 — مخزون المطبوعات
        new CoaTemplateRow("12102", "مخزون المطبوعات", "Printed matter inventory", true, null),
        // 17 — مخزون غير مصنف
        new CoaTemplateRow("12103", "مخزون غير مصنف", "Inventory — uncategorised", true, "InventoryAsset"),
        // 18 — العملاء والمدينون (Trade and other receivables — control)
        new CoaTemplateRow("122", "العملاء والمدينون", "Trade and other receivables", false, null),
        // 19 — المرضى (Patients receivable — control)
        new CoaTemplateRow("12201", "المرضى", "Patients receivable", false, "PatientAccount"),
        // 20 — جهات التعاقد (Insurers receivable — control)
        new CoaTemplateRow("12202", "جهات التعاقد", "Insurers receivable", false, "InsurerReceivable"),
        // 21 — مخصص الديون المشكوك في تحصيلها (Allowance for doubtful claims — contra)
        new CoaTemplateRow("12203", "مخصص الديون المشكوك في تحصيلها", "Allowance for doubtful claims", true, "AllowanceForDoubtfulClaims"),
        // 22 — مستحق من شركات الدفع الإلكتروني
        new CoaTemplateRow("12204", "مستحق من شركات الدفع الإلكتروني", "Card acquirer receivable", true, "CardAcquirerReceivable"),
        // 23 — مدينون تحت التسوية
        new CoaTemplateRow("12205", "مدينون تحت التسوية", "Unclassified receivables suspense", true, "UnclassifiedReceivableSuspense"),
        // 24 — الأطباء المنفذون
        new CoaTemplateRow("12206", "الأطباء المنفذون", "Performing physicians", false, "PerformingPhysicianAccount"),
        // 25 — الأطباء المحولون
        new CoaTemplateRow("12207", "الأطباء المحولون", "Referring physicians", false, "ReferringPhysicianAccount"),
        // 26 — ضريبة القيمة المضافة على المشتريات
        new CoaTemplateRow("12208", "ضريبة القيمة المضافة على المشتريات", "VAT input recoverable", true, "VatInputRecoverable"),
        // 27 — النقدية وما في حكمها (Cash and cash equivalents)
        new CoaTemplateRow("123", "النقدية وما في حكمها", "Cash and cash equivalents", false, null),
        // 28 — خزائن الاستقبال (Cash on hand — reception)
        new CoaTemplateRow("12301", "خزائن الاستقبال", "Cash on hand — reception", false, "ReceptionistAccount"),
        // 29 — البنوك (Cash at bank — control)
        new CoaTemplateRow("12302", "البنوك", "Banks", false, "CashBankAccount"),
        // 30 — بنكي
        new CoaTemplateRow("1230201", "حساب بنكي رئيسي", "Bank account — main", true, null),
        // 31 — بنكي آخر
        new CoaTemplateRow("1230202", "حساب بنكي فرعي", "Bank account — secondary", true, null),
        // 32 — تحصيلات البطاقات تحت التسوية
        new CoaTemplateRow("12303", "تحصيلات البطاقات تحت التسوية", "Payment cards clearing", true, "VisaAccount"),
        // 33 — الفروع (Branches — control)
        new CoaTemplateRow("124", "الفروع", "Branches", false, "BranchAccount"),
        // 34 — الالتزامات (Liabilities)
        new CoaTemplateRow("2", "الالتزامات", "Liabilities", false, null),
        // 35 — الالتزامات المتداولة (Current liabilities)
        new CoaTemplateRow("21", "الالتزامات المتداولة", "Current liabilities", false, null),
        // 36 — الموردون (Trade payables)
        new CoaTemplateRow("211", "الموردون", "Trade payables", true, "TradePayables"),
        // 37 — الالتزامات الضريبية (Tax liabilities)
        new CoaTemplateRow("212", "الالتزامات الضريبية", "Tax liabilities", false, null),
        // 38 — ضريبة القيمة المضافة المستحقة
        new CoaTemplateRow("21201", "ضريبة القيمة المضافة المستحقة", "VAT output payable", true, "VatOutputPayable"),
        // 39 — تسوية ضريبة القيمة المضافة
        new CoaTemplateRow("21202", "تسوية ضريبة القيمة المضافة", "VAT settlement", true, "VatSettlement"),
        // 40 — إيرادات مؤجلة (Deferred income)
        new CoaTemplateRow("213", "إيرادات مؤجلة", "Deferred income", false, null),
        // 41 — إيرادات مقدمة
        new CoaTemplateRow("21301", "إيرادات مقدمة", "Unearned revenue", true, "UnearnedRevenue"),
        // 42 — أرصدة المرضى (Patient balances)
        new CoaTemplateRow("214", "أرصدة المرضى", "Patient balances", false, "PatientBalanceLiability"),
        // 43 — حقوق الملكية (Equity)
        new CoaTemplateRow("3", "حقوق الملكية", "Equity", false, null),
        // 44 — رأس المال (Capital)
        new CoaTemplateRow("31", "رأس المال", "Capital", false, null),
        // 45 — رأس المال المدفوع
        new CoaTemplateRow("311", "رأس المال المدفوع", "Paid-in capital", true, "CapitalAccount"),
        // 46 — الاحتياطيات والأرباح المرحلة (Reserves and results)
        new CoaTemplateRow("32", "الاحتياطيات والأرباح المرحلة", "Reserves and results", false, null),
        // 47 — أرباح مرحلة
        new CoaTemplateRow("321", "أرباح مرحلة", "Retained earnings", true, "RetainedEarnings"),
        // 48 — حساب تسوية الأرصدة الافتتاحية
        new CoaTemplateRow("322", "حساب تسوية الأرصدة الافتتاحية", "Opening balance equity", true, "OpeningBalanceEquity"),
        // 49 — الإيرادات (Revenue)
        new CoaTemplateRow("4", "الإيرادات", "Revenue", false, null),
        // 50 — إيرادات النشاط (Operating revenue)
        new CoaTemplateRow("41", "إيرادات النشاط", "Operating revenue", false, null),
        // 51 — إيرادات الخدمات (Service revenue)
        new CoaTemplateRow("411", "إيرادات الخدمات", "Service revenue", false, null),
        // 52 — إيرادات الأشعة (parent bucket)
        new CoaTemplateRow("41101", "إيرادات الأشعة", "Radiology revenue", false, null),
        // 53 — أشعة - نقدي
        new CoaTemplateRow("4110101", "أشعة - نقدي", "Radiology — patient paid", true, null),
        // 54 — أشعة - آجل
        new CoaTemplateRow("4110102", "أشعة - آجل", "Radiology — insurer billed", true, null),
        // 55 — إيرادات المعامل (parent bucket)
        new CoaTemplateRow("41102", "إيرادات المعامل", "Laboratory revenue", false, null),
        // 56 — معامل - نقدي
        new CoaTemplateRow("4110201", "معامل - نقدي", "Laboratory — patient paid", true, null),
        // 57 — معامل - آجل
        new CoaTemplateRow("4110202", "معامل - آجل", "Laboratory — insurer billed", true, null),
        // 58 — إيرادات خدمات غير مصنفة
        new CoaTemplateRow("41103", "إيرادات خدمات غير مصنفة", "Service revenue — unmapped", true, "RevenueAccount"),
        // 59 — مخفضات الإيراد (Revenue deductions)
        new CoaTemplateRow("42", "مخفضات الإيراد", "Revenue deductions", false, null),
        // 60 — الخصومات الممنوحة (Discounts allowed)
        new CoaTemplateRow("421", "الخصومات الممنوحة", "Discounts allowed", true, "DiscountAccount"),
        // 61 — التسويات التعاقدية
        new CoaTemplateRow("422", "التسويات التعاقدية", "Contractual adjustments", true, "ContractualAdjustment"),
        // 62 — إيرادات أخرى (Other income)
        new CoaTemplateRow("43", "إيرادات أخرى", "Other income", false, null),
        // 63 — أرباح وخسائر بيع الأصول
        new CoaTemplateRow("431", "أرباح وخسائر بيع الأصول", "Gain or loss on asset disposal", true, "AssetDisposalGainLoss"),
        // 64 — المصروفات (Expenses)
        new CoaTemplateRow("5", "المصروفات", "Expenses", false, null),
        // 65 — تكلفة النشاط (Cost of sales)
        new CoaTemplateRow("51", "تكلفة النشاط", "Cost of sales", false, null),
        // 66 — تكلفة المبيعات (Cost of goods sold)
        new CoaTemplateRow("511", "تكلفة المبيعات", "Cost of goods sold", false, null),
        // 67 — مستلزمات طبية مستهلكة
        new CoaTemplateRow("51101", "مستلزمات طبية مستهلكة", "Medical supplies consumed", true, null),
        // 68 — تكلفة نشاط غير مصنفة
        new CoaTemplateRow("51102", "تكلفة نشاط غير مصنفة", "Cost of sales — uncategorised", true, "Cogs"),
        // 69 — المصروفات التشغيلية (Operating expenses)
        new CoaTemplateRow("52", "المصروفات التشغيلية", "Operating expenses", false, null),
        // 70 — مصروفات عمومية وإدارية (General and administrative)
        new CoaTemplateRow("521", "مصروفات عمومية وإدارية", "General and administrative", false, null),
        // 71 — الأجور والمرتبات
        new CoaTemplateRow("52101", "الأجور والمرتبات", "Salaries and wages", true, null),
        // 72 — الإيجارات
        new CoaTemplateRow("52102", "الإيجارات", "Rent", true, null),
        // 73 — المرافق
        new CoaTemplateRow("52103", "المرافق", "Utilities", true, null),
        // 74 — مصروفات غير مصنفة
        new CoaTemplateRow("52104", "مصروفات غير مصنفة", "Operating expenses — uncategorised", true, "ExpenseAccount"),
        // 75 — الإهلاك (Depreciation — expense bucket)
        new CoaTemplateRow("53", "الإهلاك", "Depreciation", false, null),
        // 76 — مصروف الإهلاك
        new CoaTemplateRow("531", "مصروف الإهلاك", "Depreciation expense", false, null),
        // 77 — إهلاك أثاث وتجهيزات
        new CoaTemplateRow("53101", "إهلاك أثاث وتجهيزات", "Depreciation — furniture", true, null),
        // 78 — إهلاك أجهزة طبية
        new CoaTemplateRow("53102", "إهلاك أجهزة طبية", "Depreciation — medical equipment", true, null),
        // 79 — إهلاك غير مصنف
        new CoaTemplateRow("53103", "إهلاك غير مصنف", "Depreciation — uncategorised", true, null),
        // 80 — مصروفات أخرى (Other expenses)
        new CoaTemplateRow("54", "مصروفات أخرى", "Other expenses", false, null),
        // 81 — مصروفات بنكية ورسوم
        new CoaTemplateRow("541", "مصروفات بنكية ورسوم", "Bank and card fees", false, null),
        // 82 — رسوم شركات الدفع الإلكتروني
        new CoaTemplateRow("54101", "رسوم شركات الدفع الإلكتروني", "Card acquirer fees", true, "AcquirerFeeExpense"),
        // 83 — رسوم صرف المحافظ الإلكترونية
        new CoaTemplateRow("54102", "رسوم صرف المحافظ الإلكترونية", "Wallet cash-out fees", true, "WalletCashOutFee"),
        // 84 — المخصصات والخسائر (Provisions and losses)
        new CoaTemplateRow("542", "المخصصات والخسائر", "Provisions and losses", false, null),
        // 85 — مصروف ديون معدومة
        new CoaTemplateRow("54201", "مصروف ديون معدومة", "Bad debt expense", true, "BadDebtExpense"),
        // 86 — عجز وزيادة الخزينة
        new CoaTemplateRow("54202", "عجز وزيادة الخزينة", "Cash over and short", true, "CashOverShort"),
    };
}
