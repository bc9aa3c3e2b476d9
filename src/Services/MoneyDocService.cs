/*
 * Stores money documents as one header row in the shared documents table plus item rows in
 * money_items, keeping them apart from other document types by the type string from
 * MoneyDoc.DocTypeOf. Each public method opens its own connection through
 * DatabaseService.CreateConnection. Every write runs in a single transaction, so a header and its
 * items are committed together or not at all. Insert and Update call SyncTotal on the document
 * before its values are bound. GetDocument reads the header first and then loads the items on the
 * same connection.
 */
using AltaVo.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace AltaVo.Services
{
    /// <summary>
    /// 资金票据服务：收款单 / 付款单 / 费用单的「头档 documents + 明细 money_items」读写。
    /// 与货品单据落在同一张 documents 表，靠 MoneyDoc.DocTypeOf 的类型字符串区分。
    /// </summary>
    public static class MoneyDocService
    {
        /// <summary>
        /// 按「前缀 + 当天日期」取现有最大单号，序号加一（三位）生成新单号。
        /// </summary>
        public static string NextCode(MoneyDocKind kind)
        {
            string prefix = MoneyDoc.CodePrefixOf(kind);
            // The search prefix is the kind's prefix followed by the local date as yyyyMMdd; every
            // code generated for that kind on that day starts with it.
            string likePrefix = prefix + DateTime.Now.ToString("yyyyMMdd");

            using (SQLiteConnection connection = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT IFNULL(MAX(code), '') FROM documents WHERE code LIKE @prefix", connection))
            {
                cmd.Parameters.AddWithValue("@prefix", likePrefix + "%");
                string maxCode = Convert.ToString(cmd.ExecuteScalar());
                int seq = 1;
                int parsed;
                // Worked example: a highest code of likePrefix + "007" leaves the suffix "007",
                // which parses to 7 and gives seq 8, so the result is likePrefix + "008". When
                // nothing matches, or the suffix is not numeric, seq stays 1 and the result is
                // likePrefix + "001".
                if (!string.IsNullOrEmpty(maxCode) && maxCode.Length > likePrefix.Length &&
                    int.TryParse(maxCode.Substring(likePrefix.Length), out parsed))
                    seq = parsed + 1;
                return likePrefix + seq.ToString("D3");
            }
        }

        /// <summary>按关键字查询某类资金单据的头档（单号 / 往来单位名 / 备注）。</summary>
        public static List<MoneyDocument> Query(string keyword, MoneyDocKind kind)
        {
            List<MoneyDocument> list = new List<MoneyDocument>();
            string sql =
                @"SELECT d.id, IFNULL(d.code,''), IFNULL(d.date,''), d.party_id, IFNULL(u.name,''),
                       IFNULL(d.total_amount,0), IFNULL(d.remark,''), IFNULL(d.handler,''),
                       IFNULL(d.discount,0)
                FROM documents d
                LEFT JOIN units u ON u.id = d.party_id
                WHERE d.type = @type";
            // A null, empty or whitespace keyword skips the filter entirely and returns every
            // document of this kind.
            bool hasKeyword = !string.IsNullOrWhiteSpace(keyword);
            if (hasKeyword)
                sql += " AND (d.code LIKE @k OR u.name LIKE @k OR d.remark LIKE @k)";
            // Dates sort as stored text, newest first; id DESC breaks ties so the latest-inserted
            // document of the same day comes first.
            sql += " ORDER BY d.date DESC, d.id DESC";

            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@type", MoneyDoc.DocTypeOf(kind));
                if (hasKeyword)
                    cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    // Kind comes from the argument rather than a column, because the type filter
                    // already fixed it. TotalAmount is taken from the stored total_amount column,
                    // not recomputed from the items.
                    while (reader.Read())
                        list.Add(new MoneyDocument
                        {
                            Kind = kind,
                            Id = reader.GetInt64(0),
                            Code = ReadString(reader, 1),
                            Date = ReadString(reader, 2),
                            CustomerId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3),
                            CustomerName = ReadString(reader, 4),
                            TotalAmount = reader.IsDBNull(5) ? 0d : reader.GetDouble(5),
                            Remark = ReadString(reader, 6),
                            Handler = ReadString(reader, 7),
                            Discount = reader.IsDBNull(8) ? 0d : reader.GetDouble(8)
                        });
                }
            }
            return list;
        }

        /// <summary>
        /// 按 ID 直接查单张单据（编辑时回填用）。连往来单位一起带出来。
        /// 找不到返回 null。
        /// </summary>
        public static MoneyDocument GetDocument(long documentId)
        {
            // Returns null when the id does not exist. Otherwise the kind is read back from the
            // stored type column, so any document id is accepted whatever its kind.
            MoneyDocument doc = null;
            // 头档一定先读、明细才有意义，两步串行；不能合成一条 SQL（明细数量不定）
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            {
                // This header query does not select total_amount. The total is set afterwards by
                // SyncTotal once the items have been loaded.
                using (SQLiteCommand cmd = new SQLiteCommand(
                    @"SELECT d.id, IFNULL(d.type,''), IFNULL(d.code,''), IFNULL(d.date,''),
                       d.party_id, IFNULL(u.name,''), IFNULL(d.remark,''), IFNULL(d.handler,''),
                       IFNULL(d.discount,0)
                FROM documents d LEFT JOIN units u ON u.id = d.party_id WHERE d.id=@id", conn))
                {
                    cmd.Parameters.AddWithValue("@id", documentId);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                            doc = new MoneyDocument
                            {
                                Kind = MoneyDoc.KindOf(ReadString(reader, 1)),
                                Id = reader.GetInt64(0),
                                Code = ReadString(reader, 2),
                                Date = ReadString(reader, 3),
                                CustomerId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                                CustomerName = ReadString(reader, 5),
                                Remark = ReadString(reader, 6),
                                Handler = ReadString(reader, 7),
                                Discount = reader.IsDBNull(8) ? 0d : reader.GetDouble(8)
                            };
                    }
                }
                // The header reader has been disposed by this point, so the same connection can
                // run the item query. The null argument means the items are read outside any
                // transaction.
                if (doc != null)
                {
                    doc.Items = ReadItems(conn, null, documentId);
                    doc.SyncTotal();
                }
            }
            return doc;
        }

        /// <summary>
        /// 单独读明细。
        /// </summary>
        public static List<MoneyItem> GetItems(long documentId)
        {
            // Opens a separate connection just for this read, with no header lookup. An unknown id
            // yields an empty list.
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
                return ReadItems(conn, null, documentId);
        }

        /// <summary>读出 money_items 表里某 document 的所有行（按 id 顺序），连同转入账户。</summary>
        private static List<MoneyItem> ReadItems(SQLiteConnection conn, SQLiteTransaction transaction, long documentId)
        {
            List<MoneyItem> list = new List<MoneyItem>();
            // The LEFT JOINs keep an item even when its account row is missing; its code and name
            // then come back empty. to_account_id is optional, so ToAccountId may be null. ORDER
            // BY i.id returns items in the order they were inserted, which matches the list order
            // written by Insert and Update.
            using (SQLiteCommand cmd = new SQLiteCommand(
                @"SELECT i.account_id, IFNULL(a.code,''), IFNULL(a.name,''),
                       IFNULL(i.amount,0), IFNULL(i.remark,''),
                       i.to_account_id, IFNULL(t.code,''), IFNULL(t.name,''),
                       IFNULL(i.project_name,'')
                FROM money_items i
                LEFT JOIN accounts a ON a.id = i.account_id
                LEFT JOIN accounts t ON t.id = i.to_account_id
                WHERE i.document_id = @id
                ORDER BY i.id", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@id", documentId);
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new MoneyItem
                        {
                            AccountId = r.IsDBNull(0) ? (long?)null : r.GetInt64(0),
                            AccountCode = ReadString(r, 1),
                            AccountName = ReadString(r, 2),
                            Amount = r.IsDBNull(3) ? 0d : r.GetDouble(3),
                            Remark = ReadString(r, 4),
                            ToAccountId = r.IsDBNull(5) ? (long?)null : r.GetInt64(5),
                            ToAccountCode = ReadString(r, 6),
                            ToAccountName = ReadString(r, 7),
                            ProjectName = ReadString(r, 8)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// 插入一张新票据（头 + 明细），事务里同时写两表；新编号写回 document.Id。
        /// </summary>
        public static void Insert(MoneyDocument document)
        {
            // Called before the connection opens so that the total bound for total_amount reflects
            // the current items.
            document.SyncTotal();
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteTransaction tran = conn.BeginTransaction())
            {
                // The header is written first because its new row id is needed as document_id for
                // every item. If any insert throws, Commit is never reached and disposing the
                // transaction rolls it back.
                long docId = InsertHeader(conn, tran, document);
                foreach (MoneyItem it in document.Items) InsertItem(conn, tran, docId, it);
                tran.Commit();
                // The id is written back only after a successful commit, so a failed insert leaves
                // document.Id untouched.
                document.Id = docId;
            }
        }

        /// <summary>
        /// 全量更新一张票据：事务里先 UPDATE 头表，再 DELETE 旧明细、INSERT 新明细。
        /// </summary>
        public static void Update(MoneyDocument document)
        {
            document.SyncTotal();
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteTransaction tran = conn.BeginTransaction())
            {
                // type and created_at are not in the SET list; they keep the values written at
                // insert time.
                using (SQLiteCommand cmd = new SQLiteCommand(
                    @"UPDATE documents SET code=@code, date=@date, party_id=@party, party_type=@partytype,
                              handler=@handler, total_amount=@total, paid_amount=@paid,
                              discount=@discount, remark=@remark WHERE id=@id", conn, tran))
                {
                    AddHeaderParameters(cmd, document);
                    cmd.Parameters.AddWithValue("@id", document.Id);
                    cmd.ExecuteNonQuery();
                }
                // The old items are deleted and the current list is inserted again, so the items
                // receive new ids. An empty Items list leaves the document with no items.
                using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM money_items WHERE document_id=@id", conn, tran))
                {
                    cmd.Parameters.AddWithValue("@id", document.Id);
                    cmd.ExecuteNonQuery();
                }
                foreach (MoneyItem it in document.Items) InsertItem(conn, tran, document.Id, it);

                tran.Commit();
            }
        }

        /// <summary>删除一张资金单据及其明细。</summary>
        public static void Delete(long documentId)
        {
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteTransaction tran = conn.BeginTransaction())
            {
                // Items are removed before their header within the same transaction. An id that
                // does not exist deletes nothing and raises no error.
                using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM money_items WHERE document_id=@id", conn, tran))
                {
                    cmd.Parameters.AddWithValue("@id", documentId);
                    cmd.ExecuteNonQuery();
                }
                using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM documents WHERE id=@id", conn, tran))
                {
                    cmd.Parameters.AddWithValue("@id", documentId);
                    cmd.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        private static long InsertHeader(SQLiteConnection conn, SQLiteTransaction tran, MoneyDocument document)
        {
            // Two statements run in one command. Only the trailing SELECT returns a row, so
            // ExecuteScalar yields the new id. last_insert_rowid is tracked per connection, which
            // is why it runs on the same connection as the INSERT.
            string sql = "INSERT INTO documents (type, code, date, party_id, party_type, handler, total_amount, paid_amount, discount, remark, created_at)\n" +
                "VALUES (@type, @code, @date, @party, @partytype, @handler,\n                        @total, @paid, @discount, @remark, @created);\n" +
                "SELECT last_insert_rowid();";
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn, tran))
            {
                cmd.Parameters.AddWithValue("@type", MoneyDoc.DocTypeOf(document.Kind));
                AddHeaderParameters(cmd, document);
                // created_at holds local time as text and is set only here, never by Update.
                cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>把头表 INSERT / UPDATE 共用的参数绑好。</summary>
        private static void AddHeaderParameters(SQLiteCommand cmd, MoneyDocument document)
        {
            // Null strings and a null CustomerId are bound as DBNull, so the columns store SQL
            // NULL instead of failing.
            cmd.Parameters.AddWithValue("@code", (object)document.Code ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@date", (object)document.Date ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@party", (object)document.CustomerId ?? DBNull.Value);
            // party_type is derived from the kind on every write; it is not a field held on the
            // document.
            cmd.Parameters.AddWithValue("@partytype", MoneyDoc.PartyUnitType(document.Kind));
            cmd.Parameters.AddWithValue("@handler", (object)document.Handler ?? DBNull.Value);
            // Amounts are value types and are always bound, so total, paid and discount are never
            // written as NULL.
            cmd.Parameters.AddWithValue("@total", document.TotalAmount);
            cmd.Parameters.AddWithValue("@paid", document.PaidAmount);
            cmd.Parameters.AddWithValue("@discount", document.Discount);
            cmd.Parameters.AddWithValue("@remark", (object)document.Remark ?? DBNull.Value);
        }

        private static void InsertItem(SQLiteConnection conn, SQLiteTransaction tran, long documentId, MoneyItem item)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(
                @"INSERT INTO money_items (document_id, account_id, to_account_id, project_name, amount, remark)
                VALUES (@doc, @account, @toaccount, @project, @amount, @remark)", conn, tran))
            {
                cmd.Parameters.AddWithValue("@doc", documentId);
                // A null account or target account is written as SQL NULL. ReadItems brings these
                // back as null ids with empty code and name.
                cmd.Parameters.AddWithValue("@account", (object)item.AccountId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@toaccount", (object)item.ToAccountId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@project", (object)item.ProjectName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@amount", item.Amount);
                cmd.Parameters.AddWithValue("@remark", (object)item.Remark ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        private static string ReadString(SQLiteDataReader reader, int index)
        {
            // Gives null for a database NULL. Most selected columns are already wrapped in IFNULL,
            // so callers usually receive empty strings instead.
            return reader.IsDBNull(index) ? null : reader.GetString(index);
        }
    }
}
