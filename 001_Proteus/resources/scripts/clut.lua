-- Colour lookup tables. Every clut holds every colour name the game asks for, read from the
-- palette png: column = colour slot, row = clut (0 noon, 1 dawn, 2 dusk, 3 midnight, 4 vignettes).

-- name, palette column, categories, lighting affect
local colours = {
	{ "gen_tint", 15, "Lighting", 0 },
	{ "atmos_sky", 0, "Sky", 0 },
	{ "atmos_fogGround", 1, "Fog", 0 },
	{ "atmos_fogSky", 1, "Fog;Sky", 0 },
	{ "cel_sun", 2, "Celestial", 0 },
	{ "cel_moon", 3, "Celestial", 0 },
	{ "cel_star1", 3, "Celestial", 0 },
	{ "cel_aurora1", 11, "Celestial", 0 },
	{ "cel_aurora2", 11, "Celestial", 0 },
	{ "cloud_above", 10, "Clouds", 0 },
	{ "cloud_below", 10, "Clouds", 0 },
	{ "terr_ocean", 4, "Terrain", 1 },
	{ "terr_beach", 5, "Terrain", 1 },
	{ "terr_bare1", 6, "Terrain", 1 },
	{ "terr_bare2", 6, "Terrain", 1 },
	{ "terr_path", 12, "Terrain", 1 },
	{ "terr_snow1", 13, "Terrain", 1 },
	{ "terr_snow2", 13, "Terrain", 1 },
	{ "terr_grass1", 7, "Terrain", 1 },
	{ "terr_grass2", 7, "Terrain", 1 },
	{ "terr_soil", 12, "Terrain", 1 },
	{ "veg_herb", 7, "Objects", 1 },
	{ "veg_seaweed", 8, "Objects", 1 },
	{ "veg_leaf", 8, "Objects", 1 },
	{ "veg_trunk", 12, "Objects", 1 },
	{ "built_Stone", 9, "Objects", 1 },
	{ "built_Tower", 9, "Objects", 1 },
	{ "crit_body", 14, "Objects", 1 },
}

local function MakeClut(name, row)
	local clut = Clut(name)
	for i, c in ipairs(colours) do
		clut:AddEntry(c[1], AllInOnePaletteEntry(c[2], row, 8, 8), c[3], c[4])
	end
	AddClut(clut)
end

MakeClut("noon", 0)
MakeClut("dawn", 1)
MakeClut("dusk", 2)
MakeClut("midnight", 3)

-- Vignette palettes: replacements read the vignette row; additions add nothing.
for i, name in ipairs({ "vigStars", "vigStarsB", "vigMagic1", "vigMagic2", "vigMagic3", "vigTree", "vigIcy", "vigWeirdAutumnNeg" }) do
	MakeClut(name, 4)
end
for i, name in ipairs({ "vigBrightFlowersAdd", "vigSaturationAdd", "vigPinklightAdd" }) do
	local clut = Clut(name)
	for j, c in ipairs(colours) do
		clut:AddEntry(c[1], ColorF(0, 0, 0, 1), c[3], c[4])
	end
	AddClut(clut)
end

SetClut("noon")
