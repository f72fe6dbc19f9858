/*
 * A Prism bindable base that also serves IDataErrorInfo: the property setter runs a per-property
 * validation method found by reflection and keeps its message in a map keyed by property name. The
 * indexer and Error read that map, and the PropertyChanged raised after each change makes bindings
 * query them again.
 */
using Prism.Mvvm;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelleVex.Share {
    public class ValidationBindableBase : BindableBase, IDataErrorInfo {
        private readonly Dictionary<string, string> _errorMap = new Dictionary<string, string>();

        /// <summary>
        /// 獲取錯誤信息攔截
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public string this[string columnName]
        {
            get {
                if (_errorMap.ContainsKey(columnName))
                    return _errorMap[columnName]; // 返回錯誤信息
                return null;
            }
        }

        /// <summary>
        /// 該對象是否存在錯誤
        /// </summary>
        public string Error
        {
            get => string.Join("\n", _errorMap.Values);
        }

        /// <summary>
        /// The validation method is invoked with no arguments after the new value is stored, so it
        /// sees that value. An equal value returns false first, skipping validation and
        /// notification, so any stored error stays.
        /// </summary>
        protected override bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // 屬性驗證方法自動規則：Xxx驗證 -> XxxValidation
            var method = GetType().GetMethod($"{propertyName}Validation",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (Equals(storage, value)) return false;

            storage = value;
            if (method != null) { // 先設置屬性值，在觸發屬性的驗證方法
                var error = (string)method.Invoke(this, null);
                if (!string.IsNullOrEmpty(error)) 
                    _errorMap[propertyName] = error; // 存在錯誤
                else
                    _errorMap.Remove(propertyName); // 不存在錯誤，刪除之前的錯誤結果
            }
            OnPropertyChanged(propertyName); // 觸發事件，提醒View中的錯誤提醒模板，反饋錯誤信息
            return true;
        }
    }
}
