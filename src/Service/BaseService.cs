/*
 * Base for services held by ServiceManager: OnCreated runs at registration, OnServiceReady once
 * all are registered, and PreDestroy at shutdown.
 */
namespace BattleTestUtility.Service
{
    abstract class BaseService
    {
        internal virtual void OnCreated() {

        }

        internal virtual void OnServiceReady() {

        }

        internal T GetService<T>() where T : BaseService 
        {
            return ServiceManager.GetService<T>();
        }

        internal virtual void PreDestroy() {

        }
    }
}
