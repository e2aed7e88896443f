using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Text;


namespace System.Runtime.Serialization.Formatters.Binary
{
    /// <summary>
    /// Serializes object to a stream in a hierarchical pattern.
    /// </summary>
    public class HierarchicBinaryFormatter : IDisposable
    {
        static readonly Dictionary<Type, ReadOnlyCollection<KeyValuePair<MemberInfo, byte[]>>> cachedMemberInfos = new Dictionary<Type, ReadOnlyCollection<KeyValuePair<MemberInfo, byte[]>>>();
        static readonly object[] emptyObjectArray = new object[0];

        readonly Func<object, object[], object> IdProvider;
        readonly Func<Type, object[], object> InstanceProvider;


        #region Construction and Destruction


        public HierarchicBinaryFormatter()
            : this(null, null)
        {
        }


        public HierarchicBinaryFormatter(Func<object, object[], object> idProvider)
            : this(idProvider, null)
        {
        }


        public HierarchicBinaryFormatter(Func<object, object[], object> idProvider, Func<Type, object[], object> instanceProvider)
        {
            this.IdProvider = idProvider;
            this.InstanceProvider = instanceProvider;
        }


        #endregion
        #region IDisposable Members


        public void Dispose()
        {
        }


        #endregion
        #region Object Serialization


        public void Serialize(Stream stream, object obj)
        {
            Dictionary<object, object> ids = new Dictionary<object, object>();
            int nextId = 0;
            SerializeObject(stream, obj, ids, ref nextId, IdProvider, emptyObjectArray);
        }


        static void SerializeObject(Stream stream, object obj, Dictionary<object, object> ids, ref int nextId, Func<object, object[], object> idProvider, object[] customAttributes)
        {
            try
            {
                bool isNewObj = true;

                // Write 'null' object
                if (obj == null)
                    WriteBytes(stream, Encoding.UTF8.GetString(new byte[] { 0x00 }, 0, 1));

                else
                {
                    // Write out Id for reference types
                    if (!obj.GetType().IsValueType && obj.GetType() != typeof(string))
                    {
                        object idObj = null;

                        if (!ids.TryGetValue(obj, out idObj) && idProvider != null)
                        {
                            if ((idObj = idProvider(obj, customAttributes)) != null)
                            {
                                if (idObj is object[])
                                {
                                    WriteBytes(stream, Encoding.UTF8.GetString(new byte[] { 0x02 }, 0, 1));
                                    SerializeObject(stream, new List<object>((object[])idObj), ids, ref nextId, idProvider, emptyObjectArray);
                                    idObj = null;
                                }
                                else
                                    ids.Add(obj, idObj);
                            }
                        }

                        if (idObj != null)
                            isNewObj = false;
                        else
                            ids.Add(obj, idObj = nextId++);

                        WriteBytes(stream, Encoding.UTF8.GetString(new byte[] { 0x01 }, 0, 1));
                        SerializeObject(stream, idObj, ids, ref nextId, idProvider, emptyObjectArray);
                    }
                    
                    // Write out new object
                    if (isNewObj)
                    {
                        // Write out Type and Assembly name
                        WriteBytes(stream, obj.GetType().Assembly.FullName);
                        WriteBytes(stream, obj.GetType().FullName);

                        // Write bytes for primitive or intrinsic value types
                        if (obj != null && (obj.GetType() == typeof(string) || obj.GetType() == typeof(byte[])))
                        {
                            if (obj.GetType() == typeof(string))
                            {
                                WriteBytes(stream, (string)obj);
                                return;
                            }

                            WriteBytes(stream, (byte[])obj);
                            return;
                        }
                        
                        if (!obj.GetType().IsValueType || !WriteBytes(stream, obj))
                        {
                            // Write out List
                            if (obj is IList)
                            {
                                WriteBytes(stream, ((IList)obj).Count);
                                foreach (object listObj in (IList)obj)
                                    SerializeObject(stream, listObj, ids, ref nextId, idProvider, emptyObjectArray);
                            }

                            else
                            {
                                ReadOnlyCollection<KeyValuePair<MemberInfo, byte[]>> serializableMembers = null;

                                // If class member info's for this type have already been cached then get them from
                                // the cache, otherwise build them from refletion
                                if (!cachedMemberInfos.TryGetValue(obj.GetType(), out serializableMembers))
                                {
                                    List<KeyValuePair<MemberInfo, byte[]>> serializableMembersList = new List<KeyValuePair<MemberInfo, byte[]>>();
                                    Type type = obj.GetType();
                                    List<object> attributes = new List<object>();


                                    // Walk the parent class all the way up the chain.
                                    // Also serializes private members.
                                    // This will allow the receiving client to initialize the entire object chain during deserialization
                                    // and will not miss any of the sending object's serializable members,
                                    // regardless of their declaration location in the chain.
                                    while (type != null)
                                    {
                                        bool typeOrMemberFieldWriten = false;

                                        // Walk all Attributes for this type
                                        foreach (object attribute in type.GetCustomAttributes(typeof(SerializationAttributeAttribute), true))
                                            attributes.Add(attribute);

                                        // Iterate through both non-public and public membes if the SerializableFieldAttribute or SerializablefPropertyAttribute
                                        // is present on the class type - otherwise only accept public memebers because those are the
                                        // costum attributes marked members.
                                        BindingFlags[] bindingFlags1 = attributes.Count > 0 ?
                                            new BindingFlags[] { BindingFlags.Public, BindingFlags.NonPublic } :
                                            new BindingFlags[] { BindingFlags.Public };

                                        // Walk through both sets of binding flags.
                                        foreach (BindingFlags bindingFlags in bindingFlags1)
                                        {
                                            // Walk through all members from declaring type.
                                            foreach (MemberInfo serializableMemberInfo in type.FindMembers(
                                                MemberTypes.Field | MemberTypes.Property,
                                                BindingFlags.Instance | bindingFlags | BindingFlags.DeclaredOnly, null, null))
                                            {
                                                // If this is a property, then only accept it into the binary stream if it can be read from and
                                                // written to. We don't want to also serialize all of the other custom properties which are
                                                // read only (and usually meant to be derived).
                                                if (!(serializableMemberInfo is PropertyInfo) ||
                                                    (((PropertyInfo)serializableMemberInfo).CanRead && ((PropertyInfo)serializableMemberInfo).CanWrite))
                                                {
                                                    // This memeber is to be accepted if there are no member attributes to check against or a member
                                                    // attribute on the member itself matches the key/value pairs of the attributes on the class which
                                                    // are checked against.
                                                    bool acceptSerializableMember = attributes.Count > 0;
                                                    if (acceptSerializableMember)
                                                        foreach (SerializationAttributeAttribute attribute in attributes)
                                                            if (attribute.SerializationAttribute != null &&
                                                                serializableMemberInfo.GetCustomAttributes(attribute.SerializationAttribute, false).Length > 0)
                                                            {
                                                                acceptSerializableMember = false;
                                                                break;
                                                            }

                                                    if (!acceptSerializableMember)
                                                    {
                                                        // Produce serialized stream for field name
                                                        MemoryStream ms = new MemoryStream();


                                                        // Verify that field/property is accessible.
                                                        MemberInfo[] currentObjectMemberInfo = obj.GetType().GetMember(serializableMemberInfo.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                                                        // This member is in a base class and is hidden.
                                                        // Preprend the type so the right one can be selected during deserialization.
                                                        if (!typeOrMemberFieldWriten)
                                                            if (currentObjectMemberInfo.Length == 0 || currentObjectMemberInfo[0] is PropertyInfo && !((PropertyInfo)currentObjectMemberInfo[0]).CanWrite)
                                                            {
                                                                typeOrMemberFieldWriten = true;
                                                                WriteBytes(ms, Encoding.UTF8.GetString(new byte[] { 0x01 }, 0, 1));
                                                                WriteBytes(ms, type.Assembly.FullName);
                                                                WriteBytes(ms, type.FullName);
                                                            }


                                                        // Write out field name
                                                        WriteBytes(ms, serializableMemberInfo.Name);

                                                        // Cache it
                                                        serializableMembersList.Add(new KeyValuePair<MemberInfo, byte[]>(serializableMemberInfo, ms.ToArray()));
                                                    }
                                                }
                                            }
                                        }
                                        
                                        // Get next type
                                        type = type.BaseType;
                                    }

                                    // Save members in cache
                                    serializableMembers = serializableMembersList.AsReadOnly();
                                    cachedMemberInfos.Add(obj.GetType(), serializableMembers);
                                }


                                // Serialize members
                                foreach (KeyValuePair<MemberInfo, byte[]> pair in serializableMembers)
                                {
                                    MemberInfo memberInfo = pair.Key;
                                    byte[] memberInfoBytes = pair.Value;

                                    // Serialize field name
                                    stream.Write(memberInfoBytes, 0, memberInfoBytes.Length);

                                    // Produce object using reflection
                                    object value = null;
                                    value = memberInfo.MemberType == MemberTypes.Field ?
                                        ((FieldInfo)memberInfo).GetValue(obj) :
                                        ((PropertyInfo)memberInfo).GetValue(obj, null);

                                    // Serialize object
                                    SerializeObject(stream, value, ids, ref nextId, idProvider, memberInfo.GetCustomAttributes(true));
                                }

                                // Null-terminated array
                                WriteBytes(stream, Encoding.UTF8.GetString(new byte[] { 0x00 }, 0, 1));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new SerializationException(new SerializationException().Message + " (Type \"" + obj.GetType().AssemblyQualifiedName + "\")", e);
            }
        }

        #endregion
        #region Object Deserialization

        public object Deserialize(Stream stream)
        {
            Dictionary<object, object> ids = new Dictionary<object, object>();
            object obj = DeserializeObject(stream, ids, IdProvider, InstanceProvider, emptyObjectArray);
            return obj;
        }


        static object DeserializeObject(Stream stream, Dictionary<object, object> ids, Func<object, object[], object> idProvider, Func<Type, object[], object> instanceProvider, object[] customAttributes)
        {
            object obj = null;

            string assemName = null, typeName = null;
            try
            {
                assemName = (string)ReadBytes(stream, typeof(string));

                // Since Release was compiled with the framework differently, we need to use the debug haxe instead.
                // So redirect it here, since the second one caused the deserialization proccess to stop.
                if (assemName.StartsWith("Microsoft.Xna.Framework, Version="))
                    assemName = typeof(Microsoft.Xna.Framework.Vector2).Assembly.FullName;


                object[] constructorParams = null;

                // Check for list of constructor params
                if (assemName == Encoding.UTF8.GetString(new byte[] { 0x02 }, 0, 1))
                {
                    constructorParams = ((List<object>)DeserializeObject(stream, ids, idProvider, instanceProvider, emptyObjectArray)).ToArray();

                    assemName = (string)ReadBytes(stream, typeof(string));


                    // Since Release was compiled with the framework differently, we need to use the debug haxe instead.
                    // So redirect it here, since the second one caused the deserialization proccess to stop.
                    if (assemName.StartsWith("Microsoft.Xna.Framework, Version="))
                        assemName = typeof(Microsoft.Xna.Framework.Vector2).Assembly.FullName;
                }


                // Null
                if (assemName == Encoding.UTF8.GetString(new byte[] { 0x00 }, 0, 1))
                    obj = null;
                else
                {
                    object returnObj = null;

                    // If this is a reference, then check object id
                    if (assemName == Encoding.UTF8.GetString(new byte[] { 0x01 }, 0, 1))
                    {
                        returnObj = DeserializeObject(stream, ids, idProvider, instanceProvider, emptyObjectArray);
                        
                        try
                        {
                            if (idProvider == null || (obj = idProvider(returnObj, customAttributes)) == null)
                                if (!ids.TryGetValue(returnObj, out obj))
                                {
                                    // New object, get the type information for it
                                    assemName = (string)ReadBytes(stream, typeof(string));

                                    // Since Release was compiled with the framework differently, we need to use the debug haxe instead.
                                    // So redirect it here, since the second one caused the deserialization proccess to stop.
                                    if (assemName.StartsWith("Microsoft.Xna.Framework, Version="))
                                        assemName = typeof(Microsoft.Xna.Framework.Vector2).Assembly.FullName;
                                }
                        }
                        catch (DeserializationException dse)
                        {
                            obj = dse;
                        }
                    }

                    // Type not already known, deserialize centrally
                    if (obj == null)
                    {
                        // Get other types
                        typeName = (string)ReadBytes(stream, typeof(string));
                        Type type = Assembly.Load(assemName).GetType(typeName, true);
                        if (!IsAllowedType(type))
                            throw new SerializationException("Type not allowed: " + type.AssemblyQualifiedName);

                        // Handle primitives
                        if (type == typeof(string))
                            obj = (string)ReadBytes(stream, typeof(string));

                        else if (type == typeof(byte[]))
                            obj = (byte[])ReadBytes(stream, typeof(byte[]));

                        else if (!type.IsValueType || (obj = ReadBytes(stream, type)) == null)
                        {
                            // Instantiate the object
                            if (instanceProvider == null || (obj = instanceProvider(type, constructorParams)) == null)
                                if (constructorParams == null)
                                    obj = Activator.CreateInstance(type, true);
                                else
                                    foreach (ConstructorInfo constructorInfo in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                                        try
                                        {
                                            obj = constructorInfo.Invoke(constructorParams);
                                            break;
                                        }
                                        catch
                                        {
                                        }


                            // Don't have references to value types, so if the object was a value type, it wouldn't be cached.
                            if (returnObj != null)
                                ids.Add(returnObj, obj);

                            // Deserialize List
                            if (obj is IList)
                            {
                                int count = (int)ReadBytes(stream, typeof(int));
                                while (count-- > 0)
                                    ((IList)obj).Add(DeserializeObject(stream, ids, idProvider, instanceProvider, emptyObjectArray));
                            }

                            // Otherwise, deserialize normal object...
                            else
                            {
                                // Deserialze field name
                                string fieldName = (string)ReadBytes(stream, typeof(string));


                                while (fieldName != Encoding.UTF8.GetString(new byte[] { 0x00 }, 0, 1))
                                {
                                    // Check for a new declaring type and/or assembly.
                                    // Happens when member is hidden by parent class.
                                    if (fieldName == Encoding.UTF8.GetString(new byte[] { 0x01 }, 0, 1))
                                    {
                                        assemName = (string)ReadBytes(stream, typeof(string));


                                        // Since Release was compiled with the framework differently, we need to use the debug haxe instead.
                                        // So redirect it here, since the second one caused the deserialization proccess to stop.
                                        if (assemName.StartsWith("Microsoft.Xna.Framework, Version="))
                                            assemName = typeof(Microsoft.Xna.Framework.Vector2).Assembly.FullName;


                                        typeName = (string)ReadBytes(stream, typeof(string));
                                        type = Assembly.Load(assemName).GetType(typeName, true);
                                        fieldName = (string)ReadBytes(stream, typeof(string));
                                    }

                                    // Verify that field/property is accessible.
                                    MemberInfo fieldInfo = null;
                                    MemberInfo[] fieldInfos = type.GetMember(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                    if (fieldInfos.Length > 0)
                                        fieldInfo = fieldInfos[0];


                                    object fieldObject = DeserializeObject(stream, ids, idProvider, instanceProvider,
                                        fieldInfo != null ? fieldInfo.GetCustomAttributes(true) : emptyObjectArray);


                                    // Set value on field/property in object only if the object was deserialized okay,
                                    // these could have frahed when deserializing the object, call them "holes"...
                                    if (!(fieldObject is DeserializationException))
                                        try
                                        {
                                            if (fieldInfo != null)
                                                if (fieldInfo.MemberType == MemberTypes.Field)
                                                    ((FieldInfo)fieldInfo).SetValue(obj, fieldObject);
                                                else
                                                    ((PropertyInfo)fieldInfo).SetValue(obj, fieldObject, null);

                                            // This happens when the deserialized object doesn't match the field type we have currently
                                            // so set the deserialized field as NULL.
                                        }
                                        catch (ArgumentException)
                                        {
                                        }

                                    fieldName = (string)ReadBytes(stream, typeof(string));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new SerializationException(new SerializationException().Message + " (Type \"" + (string.IsNullOrEmpty(typeName) ? "<Unknown Type>" : typeName) + ", " + (string.IsNullOrEmpty(assemName) ? "<Unknown Assembly>" : assemName), e);
            }

            return obj;
        }


        #endregion
        #region Utility Methods

        /// <summary>
        /// The types that a stream may create: the game's own and its XNA layer's, and of the
        /// framework only primitives, enums, strings, object and the generic collections of
        /// allowed types.
        /// </summary>
        static bool IsAllowedType(Type type)
        {
            if (type.IsGenericType)
            {
                foreach (Type argument in type.GetGenericArguments())
                    if (!IsAllowedType(argument))
                        return false;
                type = type.GetGenericTypeDefinition();
            }
            return type.Assembly == typeof(HierarchicBinaryFormatter).Assembly || type.Assembly == typeof(Microsoft.Xna.Framework.Vector2).Assembly ||
                type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(byte[]) || type == typeof(object) || type.Namespace == "System.Collections.Generic";
        }

        static bool WriteBytes(Stream stream, object obj)
        {
            byte[] bytes = null;


            // byte[]
            if (obj is byte[])
            {
                bytes = (byte[])obj;
                byte[] lbytes = BitConverter.GetBytes(bytes.Length);
                stream.Write(lbytes, 0, lbytes.Length);
            }

            // string
            if (obj is string)
            {
                bytes = System.Text.Encoding.UTF8.GetBytes((string)obj);
                byte[] lbytes = BitConverter.GetBytes(bytes.Length);
                stream.Write(lbytes, 0, lbytes.Length);
            }

            // Check for enumeration values
            if (obj is Enum)
                obj = Convert.ChangeType(obj, Enum.GetUnderlyingType(obj.GetType()), System.Globalization.CultureInfo.InvariantCulture);


            // bool
            if (obj.GetType() == typeof(bool))
                bytes = BitConverter.GetBytes((bool)obj);

            // byte
            if (obj.GetType() == typeof(byte))
                bytes = new byte[] { (byte)obj };

            // char
            if (obj.GetType() == typeof(char))
                bytes = BitConverter.GetBytes((char)obj);

            // double
            if (obj.GetType() == typeof(double))
                bytes = BitConverter.GetBytes((double)obj);

            // short
            if (obj.GetType() == typeof(short))
                bytes = BitConverter.GetBytes((short)obj);

            // int
            if (obj.GetType() == typeof(int))
                bytes = BitConverter.GetBytes((int)obj);

            // long
            if (obj.GetType() == typeof(long))
                bytes = BitConverter.GetBytes((long)obj);

            // float
            if (obj.GetType() == typeof(float))
                bytes = BitConverter.GetBytes((float)obj);


            // ushort
            if (obj.GetType() == typeof(ushort))
                bytes = BitConverter.GetBytes((ushort)obj);

            // uint
            if (obj.GetType() == typeof(uint))
                bytes = BitConverter.GetBytes((uint)obj);

            // ulong
            if (obj.GetType() == typeof(ulong))
                bytes = BitConverter.GetBytes((ulong)obj);


            if (bytes != null)
                stream.Write(bytes, 0, bytes.Length);

            return bytes != null;
        }


        static object ReadBytes(Stream stream, Type type)
        {
            byte[] bytes = null;
            object obj = null;
            Type enumType = null;


            // byte[]
            if (type == typeof(byte[]))
            {
                bytes = new byte[4];
                ReadFully(stream, bytes);
                bytes = new byte[BitConverter.ToInt32(bytes, 0)];
                ReadFully(stream, bytes);
                obj = bytes;
            }

            // string
            if (type == typeof(string))
            {
                bytes = new byte[4];
                ReadFully(stream, bytes);
                bytes = new byte[BitConverter.ToInt32(bytes, 0)];
                ReadFully(stream, bytes);
                obj = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            }


            // Check for enumeration types
            if (type.IsEnum)
            {
                enumType = type;
                type = Enum.GetUnderlyingType(type);
            }


            // bool
            if (type == typeof(bool))
            {
                bytes = new byte[sizeof(bool)];
                ReadFully(stream, bytes);
                obj = BitConverter.ToBoolean(bytes, 0);
            }

            // byte
            if (type == typeof(byte))
            {
                bytes = new byte[sizeof(byte)];
                ReadFully(stream, bytes);
                obj = bytes[0];
            }

            // char
            if (type == typeof(char))
            {
                bytes = new byte[sizeof(char)];
                ReadFully(stream, bytes);
                obj = BitConverter.ToChar(bytes, 0);
            }

            // double
            if (type == typeof(double))
            {
                bytes = new byte[sizeof(double)];
                ReadFully(stream, bytes);
                obj = BitConverter.ToDouble(bytes, 0);
            }

            // short
            if (type == typeof(short))
            {
                bytes = new byte[sizeof(short)];
                ReadFully(stream, bytes);
                obj = BitConverter.ToInt16(bytes, 0);
            }

            // int
            if (type == typeof(int))
            {
                bytes = new byte[sizeof(int)];
                ReadFully(stream, bytes);
                obj = BitConverter.ToInt32(bytes, 0);
            }

            // long
            if (type == typeof(long))
            {
                bytes = new byte[sizeof(long)];
                ReadFully(stream, bytes);
                obj = BitConverter.ToInt64(bytes, 0);
            }

            // float
            if (type == typeof(float))
            {
                bytes = new byte[sizeof(float)];
                ReadFully(stream, bytes);
                obj = BitConverter.ToSingle(bytes, 0);
            }

            // ushort
            if (type == typeof(ushort))
            {
                bytes = new byte[sizeof(ushort)];
                ReadFully(stream, bytes);
                obj = BitConverter.ToUInt16(bytes, 0);
            }

            // uint
            if (type == typeof(uint))
            {
                bytes = new byte[sizeof(int)];
                ReadFully(stream, bytes);
                obj = BitConverter.ToUInt32(bytes, 0);
            }

            // ulong
            if (type == typeof(ulong))
            {
                bytes = new byte[sizeof(long)];
                ReadFully(stream, bytes);
                obj = BitConverter.ToUInt64(bytes, 0);
            }


            // Convert enumeration types to mask
            if (enumType != null)
            {
                obj = Enum.ToObject(enumType, obj);
            }

            return obj;
        }


        static void ReadFully(Stream stream, byte[] bytes)
        {
            int offset = 0;
            while (offset < bytes.Length)
            {
                int read = stream.Read(bytes, offset, bytes.Length - offset);
                if (read <= 0)
                    throw new EndOfStreamException();
                offset += read;
            }
        }


        #endregion
    }
}
