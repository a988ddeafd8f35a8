/*
 * Extension methods that send object mapping through the static AutoMapper Mapper. The untyped Map
 * overloads read the source type from the runtime object. MapNew builds a new destination, and
 * MapUpdate copies values into an existing one. IgnoreAllNonExisting marks unmapped destination
 * members as ignored.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace AutoMapper
{
    public static class MappingExtensions
    {
        public static object Map(this object @this, Type destinationType)
        {
            // Calling GetType on a null source throws, so the generic overload checks for null
            // before it gets here.
            return Mapper.Map(@this, @this.GetType(), destinationType);
        }

        public static TDestination Map<TDestination>(this object @this)
        {
            if (@this == null)
            {
                return default(TDestination);
            }
            return (TDestination)@this.Map(typeof(TDestination));
        }

        public static TDestination MapNew<TSource, TDestination>(this TSource @this)
        {
            return Mapper.Map<TSource, TDestination>(@this);
        }

        public static void MapUpdate<TSource, TDestination>(this TSource @this, TDestination destination)
        {
            Mapper.DynamicMap<TSource, TDestination>(@this, destination);
        }

        public static IMappingExpression<TSource, TDestination> IgnoreAllNonExisting<TSource, TDestination>
        (this IMappingExpression<TSource, TDestination> expression)
        {
            var sourceType = typeof(TSource);
            var destinationType = typeof(TDestination);
            // First throws when no map for this type pair is registered yet, so CreateMap for the
            // pair must run before this call.
            var existingMaps = Mapper.GetAllTypeMaps().First(x => x.SourceType.Equals(sourceType) && x.DestinationType.Equals(destinationType));
            foreach (var property in existingMaps.GetUnmappedPropertyNames())
            {
                expression.ForMember(property, opt => opt.Ignore());
            }
            return expression;
        }
    }
}
