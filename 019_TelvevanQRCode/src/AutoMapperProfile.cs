/*
 * Registers AutoMapper maps from MessageV7 to MessageV8, ScoreMessageV1 and MessageV9, copying the
 * members whose names match.
 */
using AutoMapper;
using Telvevan.Core.Data;

namespace Telvevan.QRCode
{
    public class AutoMapperProfile : Profile
    {
        public AutoMapperProfile()
        {
            CreateMap<MessageV7, MessageV8>();
            CreateMap<MessageV7, ScoreMessageV1>();
            CreateMap<MessageV7,MessageV9>();
        }
    }
}
