using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace AltaVo.Services
{
    /// <summary>Category shown as a section in the permission editor.</summary>
    public class PermissionGroup
    {
        public string Name { get; set; }
        public string[] Features { get; set; }
    }

    /// <summary>
    /// Role-based access control. Roles: 管理员 (admin: full control) and
    /// ordinary users who may only access allowed features/buttons.
    /// A feature is granted by default unless a stored row turns it off.
    /// </summary>
    public static class PermissionService
    {
        /// <summary>
        /// Save writes exactly these features, in this order. Load seeds its map from them as well.
        /// </summary>
        public static readonly PermissionGroup[] Groups = new[]
        {
            new PermissionGroup { Name = "基本资料", Features = new[] { "商品信息", "员工信息", "单位信息", "结算账户", "仓库信息", "收支项目" } },
            new PermissionGroup { Name = "业务单据", Features = new[] { "销售单", "销售退货单", "进货单", "进货退货单", "盘点单", "调拨单", "其它入库单", "其它出库单", "收款单", "付款单", "收入单", "支出单", "转账单", "单据查询中心", "库存查询中心" } },
            new PermissionGroup { Name = "查询报表", Features = new[] { "进货报表", "销售报表", "库存报表", "利润报表", "现金流水", "回款报表", "库存进出汇总", "库存进出明细" } },
            new PermissionGroup { Name = "其它功能", Features = new[] { "计算器", "记事本", "日历", "汇率换算", "单位换算", "万年历", "打印模板" } },
            new PermissionGroup { Name = "系统管理", Features = new[] { "备份数据", "恢复数据", "系统结存", "系统初始化", "系统配置", "修改密码", "更换操作员", "检查更新", "产品升级", "联系我们", "关于我们", "维护信息" } },
            new PermissionGroup { Name = "菜单权限", Features = new[] { "销售录入", "采购管理", "库存管理", "财务管理", "报表分析", "基础资料", "辅助功能", "系统管理", "帮助" } },
            new PermissionGroup { Name = "操作按钮", Features = new[] { "新增", "修改", "删除", "保存", "打印", "导入", "导出", "历史单据", "批量调价", "刷新" } }
        };

        /// <summary>
        /// Cache of the current user's permission rows (feature -> allowed).
        /// Cleared by <see cref="Invalidate"/> (call after editing permissions).
        /// </summary>
        private static Dictionary<string, bool> _cache;

        /// <summary>Drop the cached permission rows; they are reloaded on the next check.</summary>
        public static void Invalidate()
        {
            _cache = null;
        }

        /// <summary>
        /// The cache is filled once and kept until Invalidate sets it back to null; a failed load
        /// leaves it null, so the next check loads again.
        /// </summary>
        private static void EnsureCache()
        {
            if (_cache != null) return;
            _cache = new Dictionary<string, bool>(StringComparer.Ordinal);
            try
            {
                using (var conn = DatabaseService.CreateConnection())
                using (var cmd = new SQLiteCommand("SELECT feature, allowed FROM user_permissions WHERE user_id=@id", conn))
                {
                    cmd.Parameters.AddWithValue("@id", App.CurrentUserId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL in allowed counts as allowed here. Any non-zero value also
                            // allows the feature.
                            _cache[reader.GetString(0)] =
                                reader.IsDBNull(1) || reader.GetInt64(1) != 0;
                        }
                    }
                }
            }
            catch
            {
                // On any load error the cache stays unloaded. CanAccess then denies, and the next
                // check tries the load again.
                _cache = null;   // 读不出权限时拒绝，不放行
            }
        }

        /// <returns>The matching feature name for a menu item / button label, or null.</returns>
        public static string MatchButtonFeature(string buttonText)
        {
            // Checks run in order and the first match wins. A label containing more than one
            // keyword maps to the earliest one checked.
            if (string.IsNullOrEmpty(buttonText)) return null;
            if (buttonText.Contains("历史单据")) return "历史单据";
            if (buttonText.Contains("批量调价")) return "批量调价";
            if (buttonText.Contains("刷新")) return "刷新";
            // Both 新增 and 添加 map to the same feature.
            if (buttonText.Contains("新增") || buttonText.Contains("添加")) return "新增";
            if (buttonText.Contains("修改")) return "修改";
            if (buttonText.Contains("删除")) return "删除";
            if (buttonText.Contains("保存")) return "保存";
            if (buttonText.Contains("打印")) return "打印";
            if (buttonText.Contains("导入")) return "导入";
            if (buttonText.Contains("导出")) return "导出";
            return null;
        }

        /// <summary>Returns true when the current user may access the feature.</summary>
        public static bool CanAccess(string feature)
        {
            // An empty feature name, or a label that MatchButtonFeature did not map, is never
            // blocked.
            if (string.IsNullOrEmpty(feature)) return true;
            // Admins, and a current user id of zero or less, skip the permission rows entirely.
            if (App.IsAdmin || App.CurrentUserId <= 0) return true;
            EnsureCache();
            bool allowed;
            // A feature is denied when the rows could not be read, or when the cache holds an
            // explicit false for it. Features without a row are allowed.
            return _cache != null && (_cache.Count == 0 || !_cache.TryGetValue(feature, out allowed) || allowed);
        }

        /// <returns>feature name -> allowed for a given user (missing means allowed).</returns>
        public static Dictionary<string, bool> Load(long userId)
        {
            // Every known feature starts as allowed, so features with no stored row show as
            // allowed in the editor.
            var map = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var group in Groups)
                foreach (var f in group.Features) map[f] = true;
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("SELECT feature, allowed FROM user_permissions WHERE user_id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", userId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        map[reader.GetString(0)] = !reader.IsDBNull(1) && reader.GetInt64(1) != 0;
                }
            }
            return map;
        }

        /// <summary>
        /// Replaces all of a user's rows with one row for every feature in Groups, in a single
        /// transaction.
        /// </summary>
        public static void Save(long userId, IDictionary<string, bool> map)
        {
            // Clearing the cache makes the current user's permissions reload on the next CanAccess
            // check.
            if (userId == App.CurrentUserId) Invalidate();
            using (var conn = DatabaseService.CreateConnection())
            using (var tx = conn.BeginTransaction())
            {
                // The old rows are deleted first, so only the set written below remains. Keys in
                // map that are not in Groups are never stored.
                using (var del = new SQLiteCommand("DELETE FROM user_permissions WHERE user_id=@id", conn, tx))
                {
                    del.Parameters.AddWithValue("@id", userId);
                    del.ExecuteNonQuery();
                }
                using (var ins = new SQLiteCommand("INSERT INTO user_permissions (user_id, feature, allowed) VALUES (@id, @f, @a)", conn, tx))
                {
                    // One command is prepared once and reused for every feature, with only the
                    // values changing per row.
                    ins.Parameters.Add("@id", System.Data.DbType.Int64);
                    ins.Parameters.Add("@f", System.Data.DbType.String);
                    ins.Parameters.Add("@a", System.Data.DbType.Int64);
                    foreach (var group in Groups)
                        foreach (var f in group.Features)
                        {
                            bool allowed;
                            // A feature missing from map leaves allowed as false, so it is saved
                            // as denied.
                            map.TryGetValue(f, out allowed);
                            ins.Parameters["@id"].Value = userId;
                            ins.Parameters["@f"].Value = f;
                            ins.Parameters["@a"].Value = allowed ? 1 : 0;
                            ins.ExecuteNonQuery();
                        }
                }
                // Nothing is kept until Commit. If it fails, the user's previous rows stay in
                // place.
                tx.Commit();
            }
        }
    }
}
