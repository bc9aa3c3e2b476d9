/*
 * Tests money documents from save to balances and reports. Each test resets the database and
 * stores a cash account holding 1000 and a bank account holding 0. The Save helper then records
 * one-line documents, and balances are read back through the services. The tests cover how each
 * kind moves the cash account, how receipts and payments lower a unit's balance, how edits and
 * deletes re-apply or undo balances, and what the income-expense and receipt reports return for a
 * date range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AltaVo.Models;
using AltaVo.Services;
using Xunit;

namespace AltaVo.Tests
{
    /// <summary>资金单据（收款/付款/收入/支出/转账）保存后账户余额、往来余额与报表。</summary>
    public class MoneyDocTests
    {
        /// <summary>
        /// Documents and report ranges both use this yyyy-MM-dd text, so a date range starting and
        /// ending on Today covers only documents saved with the default date.
        /// </summary>
        private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");
        private readonly Account _cash = new Account { Name = "收银台", Type = "现金", Balance = 1000 };
        private readonly Account _bank = new Account { Name = "工行", Type = "银行", Balance = 0 };

        public MoneyDocTests()
        {
            TestDb.Reset();
            AccountService.Insert(_cash);
            AccountService.Insert(_bank);
            // Ids are read from the stored rows by name, so the helpers below can match accounts
            // by Id.
            var accounts = AccountService.Query(null, null);
            _cash.Id = accounts.Single(a => a.Name == "收银台").Id;
            _bank.Id = accounts.Single(a => a.Name == "工行").Id;
        }

        /// <summary>
        /// Re-queries on every call, so the value is the stored CurrentBalance after earlier
        /// documents, not the opening Balance on the field.
        /// </summary>
        private static double Balance(Account account) =>
            AccountService.Query(null, null).Single(a => a.Id == account.Id).CurrentBalance;

        private static double Receivable(Unit unit) =>
            UnitService.Query(unit.Name, unit.Type).Single(u => u.Id == unit.Id).Receivable;

        private MoneyDocument Save(MoneyDocKind kind, double amount, Unit party = null, string project = null,
            Account to = null, double discount = 0, string date = null)
        {
            // Every document has one line whose source account is cash; the target account is set
            // only for transfers, and the date defaults to Today.
            var doc = new MoneyDocument
            {
                Kind = kind, Code = MoneyDocService.NextCode(kind), Date = date ?? Today,
                CustomerId = party?.Id, Discount = discount, Handler = "张三",
                Items = new List<MoneyItem>
                {
                    new MoneyItem { AccountId = _cash.Id, ToAccountId = to?.Id, ProjectName = project, Amount = amount }
                }
            };
            MoneyDocService.Insert(doc);
            return doc;
        }

        [Fact]
        public void EachKindMovesAccountsAndTransferNetsToZero()
        {
            // Traced from 1000: receipt +300 = 1300, payment -100 = 1200, income +50 = 1250,
            // expense -20 = 1230, then the 200 transfer gives cash 1030 and bank 200, totalling
            // 1230 again.
            Save(MoneyDocKind.Receipt, 300);
            Assert.Equal(1300, Balance(_cash));
            Save(MoneyDocKind.Payment, 100);
            Assert.Equal(1200, Balance(_cash));
            Save(MoneyDocKind.Income, 50, project: "利息");
            Assert.Equal(1250, Balance(_cash));
            Save(MoneyDocKind.Expense, 20, project: "房租");
            Assert.Equal(1230, Balance(_cash));
            Save(MoneyDocKind.Transfer, 200, to: _bank);
            Assert.Equal(1030, Balance(_cash));
            Assert.Equal(200, Balance(_bank));
        }

        [Fact]
        public void ReceiptAndPaymentLowerThePartyBalance()
        {
            var customer = new Unit { Type = Unit.TypeCustomer, Name = "甲客户", OpeningReceivable = 500 };
            var supplier = new Unit { Type = Unit.TypeSupplier, Name = "乙供应商", OpeningReceivable = 400 };
            UnitService.InsertMany(new[] { customer, supplier });

            // Both kinds lower the unit's balance: customer 500 - 200 = 300 and supplier 400 - 150
            // = 250.
            Save(MoneyDocKind.Receipt, 200, customer);
            Save(MoneyDocKind.Payment, 150, supplier);
            Assert.Equal(300, Receivable(customer));
            Assert.Equal(250, Receivable(supplier));
        }

        [Fact]
        public void EditAndDelete()
        {
            var doc = Save(MoneyDocKind.Transfer, 80, to: _bank);
            Assert.True(doc.Id > 0);
            // NextCode must move past a saved code, so a second document does not get the same
            // code.
            Assert.NotEqual(doc.Code, MoneyDocService.NextCode(MoneyDocKind.Transfer));

            var loaded = MoneyDocService.GetDocument(doc.Id);
            Assert.Equal(MoneyDocKind.Transfer, loaded.Kind);
            Assert.Equal("工行", loaded.Items.Single().ToAccountName);

            // The 80 line becomes 30 and a 20 line is added, giving a total of 50; the balances
            // are then cash 1000 - 50 = 950 and bank 50.
            loaded.Items[0].Amount = 30;
            loaded.Items.Add(new MoneyItem { AccountId = _cash.Id, ToAccountId = _bank.Id, Amount = 20 });
            MoneyDocService.Update(loaded);
            Assert.Equal(50, MoneyDocService.GetDocument(doc.Id).TotalAmount);
            Assert.Equal(950, Balance(_cash));
            Assert.Equal(50, Balance(_bank));

            // Deleting the document undoes its lines, so both accounts return to their opening
            // values.
            MoneyDocService.Delete(doc.Id);
            Assert.Null(MoneyDocService.GetDocument(doc.Id));
            Assert.Equal(1000, Balance(_cash));
            Assert.Equal(0, Balance(_bank));
        }

        [Fact]
        public void CashFlowAndReceiptReports()
        {
            var customer = new Unit { Type = Unit.TypeCustomer, Name = "甲客户" };
            UnitService.Insert(customer);
            Save(MoneyDocKind.Income, 50, project: "利息");
            Save(MoneyDocKind.Expense, 20, project: "房租");
            Save(MoneyDocKind.Transfer, 10, to: _bank);
            // Discount 10 on a 300 receipt appears in the report as a paid amount of 290.
            Save(MoneyDocKind.Receipt, 300, customer, discount: 10);
            // This back-dated receipt falls outside the Today range, but the wider range with the
            // "甲" filter returns both receipts.
            Save(MoneyDocKind.Receipt, 99, customer, date: "2000-01-01");

            var flow = ReportService.Query(TradeReportKind.IncomeExpense, Today, Today, null);
            // The transfer and the receipts do not appear in this report; the income row comes
            // first and is flagged IsIncome.
            Assert.Equal(new[] { "利息", "房租" }, flow.Select(r => r.ProjectName));
            Assert.Equal(new[] { true, false }, flow.Select(r => r.IsIncome));
            Assert.Equal("收银台", flow[0].AccountName);

            var receipts = ReportService.Query(TradeReportKind.Receipt, Today, Today, null);
            var row = Assert.Single(receipts);
            Assert.Equal("甲客户", row.PartyName);
            Assert.Equal(290, row.PaidAmount);
            Assert.Equal("收银台", row.AccountName);
            Assert.Equal(2, ReportService.Query(TradeReportKind.Receipt, "2000-01-01", Today, "甲").Count);
        }
    }
}
