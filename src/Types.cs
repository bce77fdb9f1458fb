/*
 * Plain structs for 2D and 3D float points, a triangle's three ushort vertex indices, and a
 * triangle array.
 */
namespace Street_Fighter_MOD_TOOL
{
    struct CV2//二维坐标
    {
        public float x, y;
    }

    struct CV3//三维坐标
    {
        public float x, y, z;
    }

    struct Face//三角形的三个顶点编号
    {
        public ushort id1, id2, id3;
    }

    struct PART//一个面部件的三角形
    {
        public Face[] face;
    }
}
