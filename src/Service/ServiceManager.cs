/*
 * Keeps one instance per service type: registration creates and initializes it, Ready then lets
 * every service look up the others, and OnDestroy lets each release its resources.
 */
using System;
using System.Collections.Generic;

namespace BattleTestUtility.Service
{
    class ServiceManager
    {
        

        static ServiceManager _inst;
        public static ServiceManager Inst
        {
            get
            {
                if (_inst == null)
                {
                    _inst = new ServiceManager();
                }
                return _inst;
            }
        }

        readonly Dictionary<Type, BaseService> _services = new Dictionary<Type, BaseService>();
        public static T GetService<T>() where T : BaseService
        {
            var t = typeof(T);
            // Lookup is by exact type, so an unregistered type yields null.
            if (_inst._services.ContainsKey(t))
            {
                return _inst._services[t] as T;
            }
            return null;
        }

        /// <summary>
        /// Registering a type twice keeps the first instance; OnCreated runs right after insertion,
        /// before later services exist, so lookups belong in OnServiceReady.
        /// </summary>
        public void RegisterService<T>() where T: BaseService, new() {
            if (_services.ContainsKey(typeof(T))) {
                return;
            }
            T service = new T();
            _services[typeof(T)] = service;
            service.OnCreated();
        }

        public void Ready() {
            foreach(BaseService val in _services.Values) {
                val.OnServiceReady();
            }
        }

        public void OnDestroy() {
            foreach(BaseService val in _services.Values) {
                val.PreDestroy();
            }
        }
    }
}
