// Core names the local-server DTOs both unqualified and as LocalServerDto.X.
global using GateKeeper.Common.LocalServerDto;
global using LocalServerDto = GateKeeper.Common.LocalServerDto;
