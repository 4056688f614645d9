namespace EvraNex.EvraNex_XamlTypeInfo
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Runtime.CompilerServices;

    /// <summary>
    /// XamlMetaDataProvider.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.EvraNexVtableClasses.EvraNex_EvraNex_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails))]
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IXamlMetadataProvider")]
    public sealed class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private XamlTypeInfoProvider _provider;
        private  XamlTypeInfoProvider Provider
        {
            get
            {
                if (_provider == null)
                {
                    _provider = new XamlTypeInfoProvider();
                }
                return _provider;
            }
        }
        [Windows.Foundation.Metadata.DefaultOverloadAttribute]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return Provider.GetXamlTypeByType(type);
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return Provider.GetXamlTypeByName(fullName);
        }

        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return new global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }

    /// <summary>
    /// XamlTypeInfoProvider provides on-demand metadata for compiled Xaml.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class XamlTypeInfoProvider
    {
        private Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByName =
                new Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType>();

        private Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByType =
                new Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType>();

        private Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlMember> _xamlMembers =
                new Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlMember>();

        private string[] _typeNameTable;
        private global::System.Type[] _typeTable;
        private List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;


        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            lock (_xamlTypeCacheByType)
            {

                if (_xamlTypeCacheByType.TryGetValue(type,out xamlType))
                {
                    return xamlType;
                }
                int typeIndex = LookupTypeIndexByType(type);
                if(typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                XamlUserType userType = xamlType as XamlUserType;
                if (xamlType == null || (userType != null && userType.IsReturnTypeStub && !userType.IsLocalType))
                {
                    var otherXamlType = CheckOtherMetadataProvidersForType(type);
                    if (otherXamlType != null)
                    {
                        if ((xamlType == null) || (otherXamlType.IsConstructible))
                        {
                            xamlType = otherXamlType;
                        }
                    }
                }
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }

            }
            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
        {
            if(string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;

            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }

                int typeIndex = LookupTypeIndexByName(typeName);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                XamlUserType userType = xamlType as XamlUserType;
                if (xamlType == null || (userType != null && userType.IsReturnTypeStub && !userType.IsLocalType))
                {
                    var otherXamlType = CheckOtherMetadataProvidersForName(typeName);
                    if (otherXamlType != null && (xamlType == null || otherXamlType.IsConstructible))
                    {
                        xamlType = otherXamlType;
                    }
                }
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }

            }
            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMemberByLongName(string longMemberName)
        {
            if(string.IsNullOrEmpty(longMemberName))
            {
                return null;
            }

            global::Microsoft.UI.Xaml.Markup.IXamlMember xamlMember;

            lock (_xamlMembers)
            {
                if (_xamlMembers.TryGetValue(longMemberName, out xamlMember))
                {
                    return xamlMember;
                }
                xamlMember = CreateXamlMember(longMemberName);
                if (xamlMember != null)
                {
                    _xamlMembers.Add(longMemberName, xamlMember);
                }
            }
            return xamlMember;
        }

        void InitTypeTables()
        {
            _typeNameTable = new string[11];
            _typeNameTable[0] = "Microsoft.UI.Xaml.Controls.XamlControlsResources";
            _typeNameTable[1] = "Microsoft.UI.Xaml.ResourceDictionary";
            _typeNameTable[2] = "Object";
            _typeNameTable[3] = "Boolean";
            _typeNameTable[4] = "Windows.UI.Color";
            _typeNameTable[5] = "System.ValueType";
            _typeNameTable[6] = "Byte";
            _typeNameTable[7] = "Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[8] = "Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[9] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";
            _typeNameTable[10] = "Int32";

            _typeTable = new global::System.Type[11];
             _typeTable[0] = typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources);
             _typeTable[1] = typeof(global::Microsoft.UI.Xaml.ResourceDictionary);
             _typeTable[2] = typeof(global::System.Object);
             _typeTable[3] = typeof(global::System.Boolean);
             _typeTable[4] = typeof(global::Windows.UI.Color);
             _typeTable[5] = typeof(global::System.ValueType);
             _typeTable[6] = typeof(global::System.Byte);
             _typeTable[7] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
             _typeTable[8] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
             _typeTable[9] = typeof(global::System.Collections.Generic.IList<Microsoft.UI.Xaml.Controls.TreeViewNode>);
             _typeTable[10] = typeof(global::System.Int32);
        }

        private int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable == null)
            {
                InitTypeTables();
            }

            for (int i=0; i<_typeNameTable.Length; i++)
            {
                if (0==string.CompareOrdinal(_typeNameTable[i], typeName))
                {
                    return i;
                }
            }
            return -1;
        }

        private int LookupTypeIndexByType(global::System.Type type)
        {
            if (_typeTable == null)
            {
                 InitTypeTables();
            }

            for(int i=0; i<_typeTable.Length; i++)
            {
                if(type == _typeTable[i])
                {
                    return i;
                }
            }
            return -1;
        }

        // Activator methods
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.XamlControlsResources")]
        global::System.Object Activate_0_XamlControlsResources() { return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources(); }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.TreeViewNode")]
        global::System.Object Activate_7_TreeViewNode() { return new global::Microsoft.UI.Xaml.Controls.TreeViewNode(); }

        // StaticInitializer methods
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.XamlControlsResources")]
        void StaticInitializer_0_XamlControlsResources() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle); }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Windows.UI.Color")]
        void StaticInitializer_4_Color() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.UI.Color).TypeHandle); }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "System.ValueType")]
        void StaticInitializer_5_ValueType() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle); }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Byte")]
        void StaticInitializer_6_Byte() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Byte).TypeHandle); }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.TreeViewNode")]
        void StaticInitializer_7_TreeViewNode() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode).TypeHandle); }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "System.Collections.Generic.IList<Microsoft.UI.Xaml.Controls.TreeViewNode>")]
        void StaticInitializer_9_IList() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<Microsoft.UI.Xaml.Controls.TreeViewNode>).TypeHandle); }

        // DictionaryAdd methods
        void MapAdd_0_XamlControlsResources(global::System.Object instance, global::System.Object key, object item)
        {
            var collection = ((global::System.Collections.Generic.IDictionary<object,object>)instance);
            var typedKey = (object)key;
            var typedItem = (object)item;
            collection.Add(typedKey, typedItem);
        }

        // CollectionAdd methods
        void VectorAdd_9_IList(global::System.Object instance, global::System.Object item)
        {
           var collection = ((global::System.Collections.Generic.ICollection<Microsoft.UI.Xaml.Controls.TreeViewNode>)instance);
           var typedItem = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)item;
           collection.Add(typedItem);
        }

        global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            XamlSystemBaseType xamlType = null;
             string typeName = _typeNameTable[typeIndex];
             global::System.Type type = _typeTable[typeIndex];

            switch(typeIndex)
            {
            case 0 /* Microsoft.UI.Xaml.Controls.XamlControlsResources */:
                {
                    XamlUserType userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                    userType.Activator = Activate_0_XamlControlsResources;
                    userType.StaticInitializer = StaticInitializer_0_XamlControlsResources;
                    userType.DictionaryAdd = MapAdd_0_XamlControlsResources;
                    userType.AddMemberName("UseCompactResources");
                    xamlType = userType;
                    break;
                }
            case 1 /* Microsoft.UI.Xaml.ResourceDictionary */:
                {
                    XamlSystemBaseType systemType = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType;
                    break;
                }
            case 2 /* Object */:
                {
                    XamlSystemBaseType systemType = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType;
                    break;
                }
            case 3 /* Boolean */:
                {
                    XamlSystemBaseType systemType = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType;
                    break;
                }
            case 4 /* Windows.UI.Color */:
                {
                    XamlUserType userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType.StaticInitializer = StaticInitializer_4_Color;
                    userType.AddMemberName("A");
                    userType.AddMemberName("R");
                    userType.AddMemberName("G");
                    userType.AddMemberName("B");
                    xamlType = userType;
                    break;
                }
            case 5 /* System.ValueType */:
                {
                    XamlUserType userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_5_ValueType;
                    xamlType = userType;
                    break;
                }
            case 6 /* Byte */:
                {
                    XamlUserType userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType.StaticInitializer = StaticInitializer_6_Byte;
                    userType.SetIsReturnTypeStub();
                    xamlType = userType;
                    break;
                }
            case 7 /* Microsoft.UI.Xaml.Controls.TreeViewNode */:
                {
                    XamlUserType userType = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType.Activator = Activate_7_TreeViewNode;
                    userType.StaticInitializer = StaticInitializer_7_TreeViewNode;
                    userType.AddMemberName("Children");
                    userType.AddMemberName("Content");
                    userType.AddMemberName("Depth");
                    userType.AddMemberName("HasChildren");
                    userType.AddMemberName("HasUnrealizedChildren");
                    userType.AddMemberName("IsExpanded");
                    userType.AddMemberName("Parent");
                    userType.SetIsBindable();
                    xamlType = userType;
                    break;
                }
            case 8 /* Microsoft.UI.Xaml.DependencyObject */:
                {
                    XamlSystemBaseType systemType = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType;
                    break;
                }
            case 9 /* System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode> */:
                {
                    XamlUserType userType = new XamlUserType(this, typeName, type, null);
                    userType.StaticInitializer = StaticInitializer_9_IList;
                    userType.CollectionAdd = VectorAdd_9_IList;
                    userType.SetIsReturnTypeStub();
                    xamlType = userType;
                    break;
                }
            case 10 /* Int32 */:
                {
                    XamlSystemBaseType systemType = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType;
                    break;
                }
            }
            return xamlType;
        }
        /// <summary>
        /// OtherProviders
        /// Providers from referenced libraries may know about types and props that we don't.
        /// </summary>
        private List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if(_otherProviders == null)
                {
                    List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> newList = new List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    Microsoft.UI.Xaml.Markup.IXamlMetadataProvider p;
                    p = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    newList.Add(p);
                    _otherProviders = newList;
                }
                return _otherProviders;
            }
        }
        /// <summary>
        /// CheckOtherMetaDataProviders
        /// Checks metadata providers from MUX, Framework, and 3rd party libraries
        /// </summary>
        Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            Microsoft.UI.Xaml.Markup.IXamlType foundXamlType = null;
            Microsoft.UI.Xaml.Markup.IXamlType returnTypeStub = null;
            foreach(var provider in OtherProviders)
            {
                foundXamlType = provider.GetXamlType(typeName);
                if (foundXamlType != null)
                {
                    if (foundXamlType.IsConstructible)
                    {
                        return foundXamlType;
                    }
                    returnTypeStub = foundXamlType;
                }
            }
            return returnTypeStub;
        }
        Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            Microsoft.UI.Xaml.Markup.IXamlType foundXamlType = null;
            Microsoft.UI.Xaml.Markup.IXamlType returnTypeStub = null;
            foreach(var provider in OtherProviders)
            {
                foundXamlType = provider.GetXamlType(type);
                if (foundXamlType != null)
                {
                    if (foundXamlType.IsConstructible)
                    {
                        return foundXamlType;
                    }
                    returnTypeStub = foundXamlType;
                }
            }
            return returnTypeStub;
        }

        // Property Getters/Setters
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.XamlControlsResources")]
        object get_0_XamlControlsResources_UseCompactResources(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.XamlControlsResources")]
        void set_0_XamlControlsResources_UseCompactResources(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources = (bool)Value;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Windows.UI.Color")]
        object get_1_Color_A(object instance)
        {
            return ((global::Windows.UI.Color)instance).A;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Windows.UI.Color")]
        void set_1_Color_A(object instance, object Value)
        {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            that.A = (byte)Value;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Windows.UI.Color")]
        object get_2_Color_R(object instance)
        {
            return ((global::Windows.UI.Color)instance).R;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Windows.UI.Color")]
        void set_2_Color_R(object instance, object Value)
        {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            that.R = (byte)Value;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Windows.UI.Color")]
        object get_3_Color_G(object instance)
        {
            return ((global::Windows.UI.Color)instance).G;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Windows.UI.Color")]
        void set_3_Color_G(object instance, object Value)
        {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            that.G = (byte)Value;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Windows.UI.Color")]
        object get_4_Color_B(object instance)
        {
            return ((global::Windows.UI.Color)instance).B;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Windows.UI.Color")]
        void set_4_Color_B(object instance, object Value)
        {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            that.B = (byte)Value;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.TreeViewNode")]
        object get_5_TreeViewNode_Children(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Children;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.TreeViewNode")]
        object get_6_TreeViewNode_Content(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Content;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.TreeViewNode")]
        void set_6_TreeViewNode_Content(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Content = Value;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.TreeViewNode")]
        object get_7_TreeViewNode_Depth(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Depth;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.TreeViewNode")]
        object get_8_TreeViewNode_HasChildren(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasChildren;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.TreeViewNode")]
        object get_9_TreeViewNode_HasUnrealizedChildren(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasUnrealizedChildren;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.TreeViewNode")]
        void set_9_TreeViewNode_HasUnrealizedChildren(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasUnrealizedChildren = (bool)Value;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.TreeViewNode")]
        object get_10_TreeViewNode_IsExpanded(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).IsExpanded;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.TreeViewNode")]
        void set_10_TreeViewNode_IsExpanded(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).IsExpanded = (bool)Value;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "Microsoft.UI.Xaml.Controls.TreeViewNode")]
        object get_11_TreeViewNode_Parent(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Parent;
        }

        global::Microsoft.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName)
        {
            XamlMember xamlMember = null;
            switch(longMemberName)
            {
            case "Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources":
                {
                     _ = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.XamlControlsResources");
                    xamlMember = new XamlMember(this, "UseCompactResources", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_0_XamlControlsResources_UseCompactResources;
                    xamlMember.Setter = set_0_XamlControlsResources_UseCompactResources;
                }
                break;
            case "Windows.UI.Color.A":
                {
                     _ = (XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new XamlMember(this, "A", "Byte");
                    xamlMember.Getter = get_1_Color_A;
                    xamlMember.Setter = set_1_Color_A;
                }
                break;
            case "Windows.UI.Color.R":
                {
                     _ = (XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new XamlMember(this, "R", "Byte");
                    xamlMember.Getter = get_2_Color_R;
                    xamlMember.Setter = set_2_Color_R;
                }
                break;
            case "Windows.UI.Color.G":
                {
                     _ = (XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new XamlMember(this, "G", "Byte");
                    xamlMember.Getter = get_3_Color_G;
                    xamlMember.Setter = set_3_Color_G;
                }
                break;
            case "Windows.UI.Color.B":
                {
                     _ = (XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new XamlMember(this, "B", "Byte");
                    xamlMember.Getter = get_4_Color_B;
                    xamlMember.Setter = set_4_Color_B;
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
                {
                     _ = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");

                    xamlMember.Getter = get_5_TreeViewNode_Children;
                    xamlMember.SetIsReadOnly();
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
                {
                     _ = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "Content", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_6_TreeViewNode_Content;
                    xamlMember.Setter = set_6_TreeViewNode_Content;
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
                {
                     _ = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "Depth", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_7_TreeViewNode_Depth;
                    xamlMember.SetIsReadOnly();
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
                {
                     _ = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "HasChildren", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_8_TreeViewNode_HasChildren;
                    xamlMember.SetIsReadOnly();
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
                {
                     _ = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    xamlMember.Getter = get_9_TreeViewNode_HasUnrealizedChildren;
                    xamlMember.Setter = set_9_TreeViewNode_HasUnrealizedChildren;
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
                {
                     _ = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_10_TreeViewNode_IsExpanded;
                    xamlMember.Setter = set_10_TreeViewNode_IsExpanded;
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
                {
                     _ = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");

                    xamlMember.Getter = get_11_TreeViewNode_Parent;
                    xamlMember.SetIsReadOnly();
                }
                break;
            }
            return xamlMember;
        }

    }

    /// <summary>
    /// XamlSystemBaseType describes a type from a referenced system or framework assembly.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlSystemBaseType : global::Microsoft.UI.Xaml.Markup.IXamlType
    {
        string _fullName;
        global::System.Type _underlyingType;

        public XamlSystemBaseType(string fullName, global::System.Type underlyingType)
        {
            _fullName = fullName;
            _underlyingType = underlyingType;
        }

        public string FullName { get { return _fullName; } }

        public global::System.Type UnderlyingType
        {
            get
            {
                return _underlyingType;
            }
        }

        virtual public global::Microsoft.UI.Xaml.Markup.IXamlType BaseType { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Microsoft.UI.Xaml.Markup.IXamlType BoxedType { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Microsoft.UI.Xaml.Markup.IXamlMember ContentProperty { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMember(string name) { throw new global::System.NotImplementedException(); }
        virtual public bool IsArray { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsCollection { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsConstructible { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsDictionary { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsMarkupExtension { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsBindable { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Microsoft.UI.Xaml.Markup.IXamlType ItemType { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Microsoft.UI.Xaml.Markup.IXamlType KeyType { get { throw new global::System.NotImplementedException(); } }
        virtual public object ActivateInstance() { throw new global::System.NotImplementedException(); }
        virtual public void AddToMap(object instance, object key, object item) { throw new global::System.NotImplementedException(); }
        virtual public void AddToVector(object instance, object item) { throw new global::System.NotImplementedException(); }
        virtual public void RunInitializer() { throw new global::System.NotImplementedException(); }
        virtual public object CreateFromString(string input) { throw new global::System.NotImplementedException(); }
    }

    internal delegate object Activator();
    internal delegate void StaticInitializer();
    internal delegate void AddToCollection(object instance, object item);
    internal delegate void AddToDictionary(object instance, object key, object item);

    /// <summary>
    /// XamlUserType describes a type whose metadata this provider supplies.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlUserType : global::EvraNex.EvraNex_XamlTypeInfo.XamlSystemBaseType
    {
        global::EvraNex.EvraNex_XamlTypeInfo.XamlTypeInfoProvider _provider;
        global::Microsoft.UI.Xaml.Markup.IXamlType _baseType;
        bool _isBindable;
        bool _isReturnTypeStub;
        global::System.Collections.Generic.Dictionary<string, string> _memberNames;

        public XamlUserType(global::EvraNex.EvraNex_XamlTypeInfo.XamlTypeInfoProvider provider, string fullName, global::System.Type fullType, global::Microsoft.UI.Xaml.Markup.IXamlType baseType)
            :base(fullName, fullType)
        {
            _provider = provider;
            _baseType = baseType;
        }

        // --- Interface methods ----

        override public global::Microsoft.UI.Xaml.Markup.IXamlType BaseType { get { return _baseType; } }
        override public global::Microsoft.UI.Xaml.Markup.IXamlType BoxedType { get { return null; } }
        override public global::Microsoft.UI.Xaml.Markup.IXamlMember ContentProperty { get { return null; } }
        override public bool IsArray { get { return false; } }
        override public bool IsCollection { get { return (CollectionAdd != null); } }
        override public bool IsConstructible { get { return (Activator != null); } }
        override public bool IsDictionary { get { return (DictionaryAdd != null); } }
        override public bool IsMarkupExtension { get { return false; } }
        override public bool IsBindable { get { return _isBindable; } }
        override public global::Microsoft.UI.Xaml.Markup.IXamlType ItemType { get { return null; } }
        override public global::Microsoft.UI.Xaml.Markup.IXamlType KeyType { get { return null; } }

        override public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMember(string name)
        {
            if (_memberNames == null)
            {
                return null;
            }
            string longName;
            if (_memberNames.TryGetValue(name, out longName))
            {
                return _provider.GetMemberByLongName(longName);
            }
            return null;
        }

        override public object ActivateInstance()
        {
            return Activator();
        }

        override public void AddToMap(object instance, object key, object item)
        {
            DictionaryAdd(instance, key, item);
        }

        override public void AddToVector(object instance, object item)
        {
            CollectionAdd(instance, item);
        }

        override public void RunInitializer()
        {
            StaticInitializer();
        }

        override public object CreateFromString(string input)
        {
            throw new global::System.ArgumentException(input, FullName);
        }

        public Activator Activator { get; set; }
        public StaticInitializer StaticInitializer { get; set; }
        public AddToCollection CollectionAdd { get; set; }
        public AddToDictionary DictionaryAdd { get; set; }

        public bool IsReturnTypeStub { get { return _isReturnTypeStub; } }
        public bool IsLocalType { get { return false; } }

        public void SetIsReturnTypeStub()
        {
            _isReturnTypeStub = true;
        }

        public void SetIsBindable()
        {
            _isBindable = true;
        }

        public void AddMemberName(string shortName)
        {
            if(_memberNames == null)
            {
                _memberNames =  new global::System.Collections.Generic.Dictionary<string,string>();
            }
            _memberNames.Add(shortName, FullName + "." + shortName);
        }
    }

    internal delegate object Getter(object instance);
    internal delegate void Setter(object instance, object value);

    /// <summary>
    /// XamlMember describes a property of a type this provider supplies.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlMember : global::Microsoft.UI.Xaml.Markup.IXamlMember
    {
        global::EvraNex.EvraNex_XamlTypeInfo.XamlTypeInfoProvider _provider;
        string _name;
        bool _isDependencyProperty;
        bool _isReadOnly;
        string _typeName;

        public XamlMember(global::EvraNex.EvraNex_XamlTypeInfo.XamlTypeInfoProvider provider, string name, string typeName)
        {
            _name = name;
            _typeName = typeName;
            _provider = provider;
        }

        public string Name { get { return _name; } }

        public global::Microsoft.UI.Xaml.Markup.IXamlType Type
        {
            get { return _provider.GetXamlTypeByName(_typeName); }
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType TargetType
        {
            get { return null; }
        }

        public bool IsAttachable { get { return false; } }

        public void SetIsDependencyProperty()
        {
            _isDependencyProperty = true;
        }

        public bool IsDependencyProperty { get { return _isDependencyProperty; } }

        public void SetIsReadOnly()
        {
            _isReadOnly = true;
        }

        public bool IsReadOnly { get { return _isReadOnly; } }

        public Getter Getter { get; set; }
        public object GetValue(object instance)
        {
            if (Getter != null)
                return Getter(instance);
            else
                throw new global::System.InvalidOperationException("GetValue");
        }

        public Setter Setter { get; set; }
        public void SetValue(object instance, object value)
        {
            if (Setter != null)
                Setter(instance, value);
            else
                throw new global::System.InvalidOperationException("SetValue");
        }
    }
}

namespace WinRT.EvraNexVtableClasses
{
    /// <summary>
    /// Exposes XamlMetaDataProvider to WinRT as IXamlMetadataProvider.
    /// </summary>
    internal sealed class EvraNex_EvraNex_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
}
