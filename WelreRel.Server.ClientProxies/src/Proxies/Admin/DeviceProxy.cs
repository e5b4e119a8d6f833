/*
 * Adds save and delete calls for devices, device modes, states, types and actions to the inherited
 * device proxy. Each method builds a new ChannelFactory for the relevant service contract from the
 * inherited BindingFactory and Endpoint, opens a channel, makes one call, then closes the channel
 * and disposes the factory. No connection is held between calls, so the methods need no call order
 * and keep no shared state beyond those two inherited members. Failures while closing are
 * suppressed, so the caller sees the service call's result or its own exception.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Contracts.Framework.Devices;
using WelreRel.Common.Entities;
using WelreRel.Server.ClientProxies.Factories;

namespace WelreRel.Server.ClientProxies.Proxies.Admin
{
    /// <summary>
    /// The base class is named in full because it has the same simple name as this class.
    /// </summary>
    public sealed class DeviceProxy : WelreRel.Server.ClientProxies.Proxies.DeviceProxy
    {
        /// <summary>
        /// Passes both values straight to the base class. Every method below reads them back
        /// through the inherited BindingFactory and Endpoint.
        /// </summary>
        public DeviceProxy( IProxyBindingFactory bindingFactory, string endpointAddress )
            : base( bindingFactory, endpointAddress )
        {
        }

        /// <summary>
        /// Returns the service's bool unchanged and forwards removeFromRegistry as given.
        /// </summary>
        public bool DeleteDeviceById(int id, bool removeFromRegistry)
        {
            // A new binding and factory are made on every call. The using block disposes the
            // factory only after the finally block below has closed the channel.
            using (ChannelFactory<IDeviceContract> factory = new ChannelFactory<IDeviceContract>(this.BindingFactory.CreateBinding(), this.Endpoint))
            {
                // The created channel also implements IClientChannel, which is what lets the
                // finally block cast it to close it.
                IDeviceContract proxy = factory.CreateChannel();

                try
                {
                    // The reply is read before the finally block runs, so the channel closes after
                    // the result arrives but before it is returned.
                    return (proxy.DeleteDeviceById(id, removeFromRegistry));
                }
                finally
                {
                    // Only CommunicationException and TimeoutException from Close are swallowed,
                    // so a failed close neither replaces the result nor hides an exception from
                    // the call. Any other exception type from Close still propagates.
                    try { ((IClientChannel)proxy).Close(); }
                    catch (CommunicationException comEx) { }
                    catch (TimeoutException toEx) { }
                }
            }
        }
        
        /// <summary>
        /// Same per-call channel pattern as DeleteDeviceById. Only deviceId is sent, and the
        /// service's bool is returned as is.
        /// </summary>
        public bool Learn(int deviceId)
        {
            using (ChannelFactory<IDeviceContract> factory = new ChannelFactory<IDeviceContract>(this.BindingFactory.CreateBinding(), this.Endpoint))
            {
                IDeviceContract proxy = factory.CreateChannel();

                try
                {
                    return (proxy.Learn(deviceId));
                }
                finally
                {
                    try { ((IClientChannel)proxy).Close(); }
                    catch (CommunicationException comEx) { }
                    catch (TimeoutException toEx) { }
                }
            }
        }

        /// <summary>
        /// Returns the int the service gives back, without checking or interpreting it.
        /// </summary>
        public int SaveDeviceMode( DeviceMode d )
        {
            // This uses IDeviceModeContract, a separate contract from IDeviceContract, but at the
            // same endpoint address.
            using( ChannelFactory<IDeviceModeContract> factory = new ChannelFactory<IDeviceModeContract>( this.BindingFactory.CreateBinding(), this.Endpoint ) )
            {
                IDeviceModeContract proxy = factory.CreateChannel();

                try
                {
                    return ( proxy.SaveDeviceMode( d ) );
                }
                finally 
                {
                    try { ( (IClientChannel)proxy ).Close(); } 
                    catch( CommunicationException comEx ) { } 
                    catch( TimeoutException toEx ) { }
                }
            }
        }

        /// <summary>
        /// Sends only the id and returns the service's bool. Nothing is checked on the client side
        /// first.
        /// </summary>
        public bool DeleteDeviceModeById( int id )
        {
            using ( ChannelFactory<IDeviceModeContract> factory = new ChannelFactory<IDeviceModeContract>( this.BindingFactory.CreateBinding(), this.Endpoint ) )
            {
                IDeviceModeContract proxy = factory.CreateChannel();
            
                try
                {
                    return ( proxy.DeleteDeviceModeById( id ) );
                }
                finally 
                {
                    try { ( (IClientChannel)proxy ).Close(); } 
                    catch( CommunicationException comEx ) { } 
                    catch( TimeoutException toEx ) { }
                }
            }
        }

        /// <summary>
        /// Returns the service's int as is, like SaveDeviceMode, but over IDeviceStateContract.
        /// </summary>
        public int SaveDeviceState( DeviceState d )
        {
            using( ChannelFactory<IDeviceStateContract> factory = new ChannelFactory<IDeviceStateContract>( this.BindingFactory.CreateBinding(), this.Endpoint ) )
            {
                IDeviceStateContract proxy = factory.CreateChannel();

                try
                {
                    return ( proxy.SaveDeviceState( d ) );
                }
                finally 
                {
                    try { ( (IClientChannel)proxy ).Close(); } 
                    catch( CommunicationException comEx ) { } 
                    catch( TimeoutException toEx ) { }
                }
            }
        }

        /// <summary>
        /// Deletes a state by id through its own IDeviceStateContract channel.
        /// </summary>
        public bool DeleteDeviceStateById( int id )
        {
            using ( ChannelFactory<IDeviceStateContract> factory = new ChannelFactory<IDeviceStateContract>( this.BindingFactory.CreateBinding(), this.Endpoint ) )
            {
                IDeviceStateContract proxy = factory.CreateChannel();
            
                try
                {
                    return ( proxy.DeleteDeviceStateById( id ) );
                }
                finally 
                {
                    try { ( (IClientChannel)proxy ).Close(); } 
                    catch( CommunicationException comEx ) { } 
                    catch( TimeoutException toEx ) { }
                }
            }
        }

        /// <summary>
        /// Same save pattern as SaveDeviceMode, over IDeviceTypeContract.
        /// </summary>
        public int SaveDeviceType( DeviceType d )
        {
            using( ChannelFactory<IDeviceTypeContract> factory = new ChannelFactory<IDeviceTypeContract>( this.BindingFactory.CreateBinding(), this.Endpoint ) )
            {
                IDeviceTypeContract proxy = factory.CreateChannel();

                try
                {
                    return ( proxy.SaveDeviceType( d ) );
                }
                finally 
                {
                    try { ( (IClientChannel)proxy ).Close(); } 
                    catch( CommunicationException comEx ) { } 
                    catch( TimeoutException toEx ) { }
                }
            }
        }

        /// <summary>
        /// Deletes a type by id and returns the service's bool unchanged.
        /// </summary>
        public bool DeleteDeviceTypeById( int id )
        {
            using ( ChannelFactory<IDeviceTypeContract> factory = new ChannelFactory<IDeviceTypeContract>( this.BindingFactory.CreateBinding(), this.Endpoint ) )
            {
                IDeviceTypeContract proxy = factory.CreateChannel();
            
                try
                {
                    return ( proxy.DeleteDeviceTypeById( id ) );
                }
                finally 
                {
                    try { ( (IClientChannel)proxy ).Close(); } 
                    catch( CommunicationException comEx ) { } 
                    catch( TimeoutException toEx ) { }
                }
            }
        }

        /// <summary>
        /// Same save pattern as SaveDeviceMode, over IDeviceActionContract.
        /// </summary>
        public int SaveDeviceAction( DeviceAction d )
        {
            using( ChannelFactory<IDeviceActionContract> factory = new ChannelFactory<IDeviceActionContract>( this.BindingFactory.CreateBinding(), this.Endpoint ) )
            {
                IDeviceActionContract proxy = factory.CreateChannel();

                try
                {
                    return ( proxy.SaveDeviceAction( d ) );
                }
                finally 
                {
                    try { ( (IClientChannel)proxy ).Close(); } 
                    catch( CommunicationException comEx ) { } 
                    catch( TimeoutException toEx ) { }
                }
            }
        }

        /// <summary>
        /// Deletes an action by id through its own channel. It follows the same close-then-dispose
        /// order as every other method here.
        /// </summary>
        public bool DeleteDeviceActionById( int id )
        {
            using ( ChannelFactory<IDeviceActionContract> factory = new ChannelFactory<IDeviceActionContract>( this.BindingFactory.CreateBinding(), this.Endpoint ) )
            {
                IDeviceActionContract proxy = factory.CreateChannel();
            
                try
                {
                    return ( proxy.DeleteDeviceActionById( id ) );
                }
                finally 
                {
                    // As in every method here, close failures of these two types are dropped, so
                    // the result of the delete is what reaches the caller.
                    try { ( (IClientChannel)proxy ).Close(); } 
                    catch( CommunicationException comEx ) { } 
                    catch( TimeoutException toEx ) { }
                }
            }
        }
    }
}
