// Stand-in for the host program's component foundation (torneTec.SystemDesk.ComponentFoundation): the plain
// lifecycle that the host runs on a component, and multi-ports that provide and look up services.
using System;
using System.Collections.Generic;

namespace torneTec.SystemDesk.ComponentFoundation
{
    public abstract class ComponentBase
    {
        /// <summary>Runs what the host runs when it creates the component: parts, ports, provided services.</summary>
        public void Initialize()
        {
            CreateParts();
            CreateMultiPorts();
            ConnectProvidedInternal();
        }

        /// <summary>Runs after the host connected the required ports to their providers.</summary>
        public void ConnectRequired()
        {
            ConnectRequiredInternal();
        }

        protected abstract void CreateParts();

        protected abstract void CreateMultiPorts();

        protected abstract void ConnectProvidedInternal();

        protected abstract void ConnectRequiredInternal();

        protected T CreateIncludedComponentPart<T>() where T : new()
        {
            return new T();
        }

        protected MultiPort CreateMultiPort(string name, string owner, Type serviceType)
        {
            return new MultiPort(name);
        }

        protected MultiPort CreateMultiPort(string name, string owner, string serviceTypeName)
        {
            return new MultiPort(name);
        }
    }

    public class MultiPort
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public MultiPort(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>The port this one is connected to.</summary>
        public MultiPort ConnectedPort { get; private set; }

        public void AddService(Type serviceType, object service)
        {
            services[serviceType] = service;
        }

        public void Connect(MultiPort other)
        {
            ConnectedPort = other;
            other.ConnectedPort = this;
        }

        /// <summary>Answers from this port's services, else from those of the port it is connected to.</summary>
        public object GetService(Type serviceType)
        {
            object service;
            if (services.TryGetValue(serviceType, out service))
            {
                return service;
            }
            return ConnectedPort != null && ConnectedPort.services.TryGetValue(serviceType, out service) ? service : null;
        }
    }
}
