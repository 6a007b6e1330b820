/*
 * A service locator that creates at most one instance per type, built on first Resolve from a
 * registered factory and cached afterwards. Types it cannot create are passed to the parent
 * locator. A non-null key routes the call to a child locator that a subclass builds in
 * CreateChild, and that child is cached per key until RemoveChild drops it.
 */
using System;
using System.Collections.Generic;

namespace Synevan.Shared {
    public abstract class SimpleServiceLocator:IServiceLocator {
        private readonly IServiceLocator _parent;
        protected SimpleServiceLocator(IServiceLocator parent=null) {
            this._parent=parent;
        }
        readonly Dictionary<Type, object> _instanceContainer=new Dictionary<Type, object>();
        readonly Dictionary<Type, Func<object>> _creationContainer=new Dictionary<Type, Func<object>>();
        readonly Dictionary<object, IServiceLocator> _childrenContainer=new Dictionary<object, IServiceLocator>();
        public void Register<T>(Func<T> createFunc) {
            // Registering again replaces the factory, but an instance that was already created
            // stays cached and is still returned.
            _creationContainer[typeof(T)]=()=>createFunc();
        }
        public T Resolve<T>(object key=null) {
            if (key!=null) {
                if (_childrenContainer.ContainsKey(key)) {
                    return _childrenContainer[key].Resolve<T>(null);
                }
                // A child is created only on the first call for a key. If CreateChild returns
                // null, the key is handed to the parent, and the call throws when there is none.
                var child=CreateChild(key);
                if (child==null) {
                    if (_parent==null) {
                        throw new Exception($"Child container not exists for key: {key}");
                    }
                    return _parent.Resolve<T>(key);
                }
                _childrenContainer[key]=child;
                return _childrenContainer[key].Resolve<T>(null);
            }

            var type=typeof(T);
            if (_instanceContainer.ContainsKey(type)) {
                return (T)_instanceContainer[type];
            }
            if (!_creationContainer.ContainsKey(type)) {
                return _parent.Resolve<T>(null);
            }
            // The factory runs once per type, and later calls get the same object from
            // _instanceContainer.
            var instance=_creationContainer[type]();
            _instanceContainer[type]=instance;
            return (T)instance;
        }
        protected virtual IServiceLocator CreateChild(object child) {
            return null;
        }
        public void RemoveChild(object obj) {
            _childrenContainer.Remove(obj);
            GC.Collect();
        }
    }
}
