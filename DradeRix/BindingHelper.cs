/*
 * Keeps a property on one INotifyPropertyChanged object in step with a property on another through
 * reflection. Both PropertyInfo objects are looked up once, when binding. Each handler copies the
 * value whenever the watched object raises PropertyChanged for any property name, because the
 * event's name is not checked. In Bind the object.Equals test ends the loop: if setting target
 * makes it raise its event, the reverse handler reads equal values and writes nothing. Nothing
 * here unsubscribes the handlers.
 */
using System.ComponentModel;

namespace DradeRix
{
    public static class BindingHelper
    {
        public static void Bind(INotifyPropertyChanged source, string sourcePropertyName,
            INotifyPropertyChanged target, string targetPropertyName)
        {
            var sourceProperty = source.GetType().GetProperty(sourcePropertyName);
            var targetProperty = target.GetType().GetProperty(targetPropertyName);

            source.PropertyChanged += (s, a) =>
            {
                var sourceValue = sourceProperty.GetValue(source, null);
                var targetValue = targetProperty.GetValue(target, null);

                if (!object.Equals(sourceValue, targetValue))
                {
                    targetProperty.SetValue(target, sourceValue, null);
                }
            };

            // Reverse direction: the value read from target is written to source.
            target.PropertyChanged += (s, a) =>
            {
                var sourceValue = sourceProperty.GetValue(source, null);
                var targetValue = targetProperty.GetValue(target, null);

                if (!object.Equals(sourceValue, targetValue))
                {
                    sourceProperty.SetValue(source, targetValue, null);
                }
            };
        }

        /// <summary>
        /// Same source-to-target handler as Bind without the reverse one, so a change made on
        /// target stays there until source next raises PropertyChanged.
        /// </summary>
        public static void BindOneWay(INotifyPropertyChanged source, string sourcePropertyName,
            INotifyPropertyChanged target, string targetPropertyName)
        {
            var sourceProperty = source.GetType().GetProperty(sourcePropertyName);
            var targetProperty = target.GetType().GetProperty(targetPropertyName);

            source.PropertyChanged += (s, a) =>
            {
                var sourceValue = sourceProperty.GetValue(source, null);
                var targetValue = targetProperty.GetValue(target, null);

                if (!object.Equals(sourceValue, targetValue))
                {
                    targetProperty.SetValue(target, sourceValue, null);
                }
            };
        }
    }
}
