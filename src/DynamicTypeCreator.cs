/*
 * Builds at run time a public class whose only members are public fields, one per dictionary
 * entry, named by the key and typed by the value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace PRIRATIX.Device.PLC
{
    public class DynamicTypeCreator
    {
        public static Type CreateTypeWithFields(string typeName, Dictionary<string, Type> fields)
        {
            // 定义一个动态程序集
            AssemblyName assemblyName = new AssemblyName("DynamicAssembly");
            // Each call defines a fresh run-only assembly, so two calls with the same typeName
            // give two distinct, incompatible types.
            AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);

            // 定义一个动态模块
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule("DynamicModule");

            // 定义一个公共类型，名为 typeName
            TypeBuilder typeBuilder = moduleBuilder.DefineType(typeName, System.Reflection.TypeAttributes.Public);

            // 为类型添加字段
            foreach (var field in fields)
            {
                typeBuilder.DefineField(field.Key, field.Value, System.Reflection.FieldAttributes.Public);
            }

            // 创建类型并返回
            return typeBuilder.CreateType();
        }
    }
}
