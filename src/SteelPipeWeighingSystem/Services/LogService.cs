/*
 * Writes operation records to the database through a helper that Initialize must set first; until
 * then every log call returns without doing anything. The current user name is kept in shared
 * static state and stamped on each record. Helper methods build description strings for common
 * events and pass them to Log.
 */
using System;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystem.Services
{
    /// <summary>
    /// 日志服务：记录关键操作到本地数据库 OperationLog 表
    /// 使用静态方法，方便全项目任意位置调用
    /// </summary>
    public static class LogService
    {
        /// <summary>
        /// Null until Initialize runs; Log checks it on every call, and calling Initialize again
        /// just replaces it.
        /// </summary>
        private static DatabaseHelper? _db;
        /// <summary>
        /// Stamped on every record until a caller assigns CurrentUser; the class itself never
        /// resets it.
        /// </summary>
        private static string _currentUser = "系统";

        public static string CurrentUser
        {
            get => _currentUser;
            set => _currentUser = value;
        }

        /// <summary>初始化（需在应用启动时调用一次）</summary>
        public static void Initialize(DatabaseHelper db)
        {
            _db = db;
        }

        /// <summary>
        /// 记录一条操作日志
        /// </summary>
        /// <param name="operationType">操作类型：登录/称重/打印/删除/设置/串口等</param>
        /// <param name="description">操作描述</param>
        /// <param name="result">结果：成功/失败</param>
        public static void Log(string operationType, string description, string result = "成功")
        {
            // Returns instead of throwing when uninitialized, so anything logged before startup
            // wiring is lost.
            if (_db == null) return;
            try
            {
                // Local time is recorded, and IpAddress is always empty.
                var log = new OperationLog
                {
                    CreateTime = DateTime.Now,
                    Username = CurrentUser,
                    OperationType = operationType,
                    Description = description,
                    Result = result,
                    IpAddress = ""
                };
                // Any exception from the insert is swallowed, so a logging failure never reaches
                // the caller.
                _db.InsertOperationLog(log);
            }
            catch
            {
                // 日志失败不影响主流程
            }
        }

        /// <summary>记录登录</summary>
        public static void LogLogin(string username, bool success)
        {
            // Here the result field follows success, while the other helpers always pass 成功.
            Log("登录", $"用户 {username} {(success ? "登录成功" : "登录失败")}", success ? "成功" : "失败");
        }

        /// <summary>记录称重保存</summary>
        public static void LogWeighing(int recordId, string productName, decimal weight)
        {
            // The weight is formatted with two decimals, e.g. 12.5 becomes 12.50kg.
            Log("称重", $"保存称重记录 ID:{recordId} 产品:{productName} 重量:{weight:F2}kg", "成功");
        }

        /// <summary>记录打印</summary>
        public static void LogPrint(int recordId, int copies = 1)
        {
            // The copy count defaults to 1 and appears only in the description text.
            Log("打印", $"打印标签 ID:{recordId} 份数:{copies}", "成功");
        }

        /// <summary>记录删除</summary>
        public static void LogDelete(string tableName, int recordId)
        {
            // The table name is free text inserted into the description as given.
            Log("删除", $"删除 {tableName} 记录 ID:{recordId}", "成功");
        }

        /// <summary>记录设置修改</summary>
        public static void LogSettings(string description)
        {
            Log("设置", description, "成功");
        }

        /// <summary>记录串口连接</summary>
        public static void LogSerialPort(string portName, bool connected)
        {
            // Both connecting and disconnecting are recorded with result 成功; the state appears
            // only in the description.
            Log("串口", $"串口 {portName} {(connected ? "已连接" : "已断开")}", "成功");
        }
    }
}
